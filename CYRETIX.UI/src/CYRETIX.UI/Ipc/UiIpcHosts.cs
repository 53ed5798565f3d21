using CYRETIX.Common;
using CYRETIX.Common.Installation;
using CYRETIX.Common.Ipc;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;

namespace CYRETIX.UI.Ipc;

/// <summary>
/// The UI's side of the pipes the CYRETIX service uses: it runs interactive installations in the user's session and
/// closes the UI before CYRETIX updates itself.
/// </summary>
public static class UiIpcHosts
{
    public const string InstallationPipeName = "CyretixInstallationIpc";
    public const string ShutdownPipeName = "CyretixShutdownIpc";

    private static readonly CancellationTokenSource _cts = new();

    public static void Start()
    {
        var installation = new IpcController<InstallRequestDto, InstallProgressDto>(InstallationPipeName);
        _ = Task.Run(() => installation.ServeAsync(InstallAsync, _cts.Token));

        var shutdown = new IpcController<InstallRequestDto, UiShutdownDetailsDto>(ShutdownPipeName);
        _ = Task.Run(() => shutdown.ServeAsync(ShutdownAsync, _cts.Token));
    }

    public static void Stop() => _cts.Cancel();

    private static Task<MitevexStatusCode> InstallAsync(InstallRequestDto installRequest, Action<InstallProgressDto?> respond)
        => AipInstaller.InstallAsync(CyretixEnvironment.Component.InstallAgent, installRequest, [], progress =>
        {
            respond(progress);
            return Task.CompletedTask;
        });

    private static Task<MitevexStatusCode> ShutdownAsync(InstallRequestDto installRequest, Action<UiShutdownDetailsDto?> respond)
    {
        respond(new UiShutdownDetailsDto { UiProcessId = Environment.ProcessId });

        // Leave the answer time to reach the service before the process ends.
        _ = Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ => App.Current.ShutdownThreadSafe());
        return Task.FromResult(MitevexStatusCode.OK);
    }
}
