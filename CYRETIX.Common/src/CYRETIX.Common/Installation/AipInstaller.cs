using System.Diagnostics;
using System.Text.Json;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Installation;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Installation.Models;
using MITEVEX.Common.Models;
using Serilog;

namespace CYRETIX.Common.Installation;

/// <summary>
///     Runs the procedure of an install package: each step starts the process of its <see cref="ProcessStartInfoDto" />
///     (with the install variables filled in) and succeeds when the process exits with 0; then its OnSuccess or OnFailure
///     steps run, and a failed step ends the procedure unless its failure continuation option is Continue.
/// </summary>
public class AipInstaller : AipInstallerBase
{
    /// <summary>
    ///     The procedure version this installer knows.
    /// </summary>
    public const int KnownProcedureVersion = 1;

    private readonly Func<InstallProgressDto, Task> _progress;

    private AipInstaller(InstallRequestDto installRequest, List<InstallVariable> installVariables, Func<InstallProgressDto, Task> progress)
        : base(installRequest, installVariables)
    {
        _progress = progress;
    }

    /// <param name="installAgentPath">
    ///     The install agent that runs the procedure on Windows. Here the steps run from this process.
    /// </param>
    public static async Task<MitevexStatusCode> InstallAsync(string installAgentPath, InstallRequestDto installRequest,
        List<InstallVariable> installVariables, Func<InstallProgressDto, Task> progress)
    {
        Log.Debug("Installing the package {PackageId} (install agent {InstallAgent})...", installRequest.PackageId, installAgentPath);

        AipInstaller installer;
        try
        {
            installer = new AipInstaller(installRequest, installVariables ?? [], progress);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The install package could not be opened. InstallRequest: {@InstallRequest}", installRequest);
            return MitevexStatusCode.AipMalformed;
        }

        if (installer.InstallProcedure.ProcedureVersion != KnownProcedureVersion)
        {
            Log.Error("The install procedure version {ProcedureVersion} is unknown.", installer.InstallProcedure.ProcedureVersion);
            return MitevexStatusCode.PACKAGE_UNKNOWN_AIP_PROC_VERSION;
        }

        MitevexStatusCode status = await installer.RunStepsAsync(installer.InstallProcedure.Steps);
        if (!status.IsErrorCode())
        {
            await progress(new InstallProgressDto(InstallState.Complete) { NotifyAppExitOnStep = installer.InstallProcedure.NotifyAppExitOnStep });
        }

        Log.Information("The installation of the package {PackageId} ended. Status: {Status}", installRequest.PackageId, status);
        return status;
    }

    private async Task<MitevexStatusCode> RunStepsAsync(List<InstallStep>? steps)
    {
        foreach (InstallStep step in steps ?? [])
        {
            await _progress(new InstallProgressDto(InstallState.Installing)
            {
                CurrentStep = step.Name,
                NotifyAppExitOnStep = InstallProcedure.NotifyAppExitOnStep
            });

            // The calling application was told to exit at this step: it must be gone before the step runs.
            if (step.Name == InstallProcedure.NotifyAppExitOnStep)
            {
                await WaitForProcessExitAsync();
            }

            MitevexStatusCode status = await RunStepAsync(step);
            MitevexStatusCode branchStatus = await RunStepsAsync(status.IsErrorCode() ? step.OnFailure : step.OnSuccess);
            if (branchStatus.IsErrorCode())
            {
                return branchStatus;
            }

            if (status.IsErrorCode() && step.FailureContinuationOption == InstallStepFailureContinuationOption.Abort)
            {
                return status;
            }
        }

        return MitevexStatusCode.OK;
    }

    private async Task<MitevexStatusCode> RunStepAsync(InstallStep step)
    {
        try
        {
            string value = step.Value is JsonElement element ? element.GetRawText() : JsonSerializer.Serialize(step.Value);
            var (startInfoDto, status) = ExtractStartInfo(DetemplateVariable(value));
            if (status.IsErrorCode())
            {
                return status;
            }

            ProcessStartInfo startInfo = startInfoDto!.ToProcessStartInfo(InstallRequest.InstallMode, out _);
            Log.Debug("Running the install step {StepName}: {FileName} {Arguments}", step.Name, startInfo.FileName, startInfo.Arguments);

            using Process? process = Process.Start(startInfo);
            if (process is null)
            {
                return MitevexStatusCode.Failure;
            }

            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
            {
                Log.Warning("The install step {StepName} failed with exit code {ExitCode}.", step.Name, process.ExitCode);
                return MitevexStatusCode.Failure;
            }

            return MitevexStatusCode.OK;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "The install step {StepName} could not be run.", step.Name);
            return MitevexStatusCode.Failure;
        }
    }

    private async Task WaitForProcessExitAsync()
    {
        if (InstallRequest.ProcessId is not int processId)
        {
            return;
        }

        try
        {
            using Process process = Process.GetProcessById(processId);
            using var timeout = new CancellationTokenSource(InstallRequest.ProcessShutdownTimeout ?? TimeSpan.FromSeconds(30));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Warning("The process {ProcessId} did not exit in time and is being killed.", processId);
                process.Kill(entireProcessTree: true);
            }
        }
        catch (ArgumentException)
        {
            // The process has already exited.
        }
    }
}
