/*
 * Defines the models that procedure.json is deserialized into. A procedure holds package identity,
 * version, execution type, optional variables and a list of steps, and each step can nest further
 * steps to run on success or on failure. Each class has a single public constructor, which
 * System.Text.Json uses for deserialization by matching its parameter names to JSON properties.
 */
using MITEVEX.Common.Installation.Enums;

namespace MITEVEX.Common.Installation.Models;

public class InstallProcedure
{
    /// <summary>
    /// installVariables may be null; CollectInstallVariables then skips the procedure's own
    /// variables.
    /// </summary>
    public InstallProcedure(int procedureVersion, Guid packageId, int productId, Version productVersion, InstallPackageExecutionType executionType, List<InstallVariable>? installVariables, string? notifyAppExitOnStep, List<InstallStep> steps)
    {
        ProcedureVersion = procedureVersion;
        PackageId = packageId;
        ProductId = productId;
        ProductVersion = productVersion;
        ExecutionType = executionType;
        InstallVariables = installVariables;
        NotifyAppExitOnStep = notifyAppExitOnStep;
        Steps = steps;
    }

    public int ProcedureVersion { get; set; }
    public Guid PackageId { get; set; }
    public int ProductId { get; set; }
    public Version ProductVersion { get; set; }
    public InstallPackageExecutionType ExecutionType { get; set; }

    public List<InstallVariable>? InstallVariables { get; set; }
    public string? NotifyAppExitOnStep { get; set; }
    public List<InstallStep> Steps { get; set; }
}

public class InstallStep
{
    public InstallStep(string name, string? description, InstallStepType type, object value, List<InstallStep>? onSuccess, List<InstallStep>? onFailure, InstallStepFailureContinuationOption failureContinuationOption)
    {
        Name = name;
        Description = description;
        Type = type;
        Value = value;
        OnSuccess = onSuccess;
        OnFailure = onFailure;
        FailureContinuationOption = failureContinuationOption;
    }

    public string Name { get; set; }
    public string? Description { get; set; }
    public InstallStepType Type { get; set; }

    /// <summary>
    /// Typed as object, so System.Text.Json stores whatever JSON appears here as a JsonElement, for
    /// the code running the step to interpret.
    /// </summary>
    public object Value { get; set; }

    public List<InstallStep>? OnSuccess { get; set; }
    public List<InstallStep>? OnFailure { get; set; }
    public InstallStepFailureContinuationOption FailureContinuationOption { get; set; }
}

/// <summary>
/// AipInstallerBase sanitizes and brackets Key to form the lookup token, and DefaultValue is the
/// text that replaces that token.
/// </summary>
public class InstallVariable
{
    public InstallVariable(string key, string defaultValue)
    {
        Key = key;
        DefaultValue = defaultValue;
    }

    public string Key { get; set; }
    public string DefaultValue { get; set; }
}
