using System.Text.Json.Serialization;

namespace MITEVEX.Common.Installation.Enums;

/// <summary>What the procedure does after a step (and its OnFailure steps) failed.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<InstallStepFailureContinuationOption>))]
public enum InstallStepFailureContinuationOption
{
    Abort = 0,
    Continue = 1,
}
