using System.Net.Http.Json;
using System.Text.Json;
using CYRETIX.Interop.Http;
using CYRETIX.Tests.Service;
using MITEVEX.Common.Enums;
using Xunit;

namespace CYRETIX.Tests.Network;

/// <summary>
///     The MITEVEX stand-in, a parent CYRETIX registered with it and a child CYRETIX connected to the parent, started once
///     for the tests of a class. The parent runs with the host name "localhost" (its own UTS namespace), so the network
///     configuration behind its connection code points at loopback. Scheduled jobs run every few seconds.
/// </summary>
public sealed class NetworkFixture : IAsyncLifetime
{
    public const ushort MitevexPort = 62101, ParentPort = 62120, ChildPort = 62121, UnusedPort = 62129;
    public const int RegistrationCode = 123456;
    public static readonly string MitevexUrl = $"http://127.0.0.1:{MitevexPort}/mitevex/v1/";

    /// <summary>The stand-in's state folder (packages/*.aip it built, state.json, logs/).</summary>
    public string MitevexState { get; } = Directory.CreateTempSubdirectory("mitevex-test-").FullName;
    public ServiceProcess Mitevex { get; private set; } = null!;
    public ServiceProcess Parent { get; private set; } = null!;
    public ServiceProcess Child { get; private set; } = null!;

    /// <summary>The stand-in's build output: beside the tests' (artifacts layout) or under stubs/Mitevex/bin.</summary>
    public static string MitevexDll
    {
        get
        {
            var testOutput = AppContext.BaseDirectory.TrimEnd('/');
            string[] candidates =
            [
                Path.Combine(testOutput, "..", "..", "Mitevex", Path.GetFileName(testOutput), "Mitevex.dll"),
                Path.Combine(ServiceProcess.RepositoryRoot, "stubs", "Mitevex",
                    Path.GetRelativePath(Path.Combine(ServiceProcess.RepositoryRoot, "tests", "CYRETIX.Tests"), testOutput), "Mitevex.dll"),
            ];
            return candidates.FirstOrDefault(File.Exists) ?? throw new FileNotFoundException("Mitevex.dll (build stubs/Mitevex)", candidates[0]);
        }
    }

    /// <summary>The services' environment: the stand-in's address and short intervals (the child's log upload only when asked).</summary>
    public static Dictionary<string, string> Environment(bool child) => new()
    {
        ["Http__MitevexUrl"] = $"http://127.0.0.1:{MitevexPort}",
        ["Intervals__ExecutionThreshold"] = "00:00:01",
        ["Intervals__SyncMachineInfo"] = "00:00:03", ["Intervals__CheckForUpdates"] = "00:00:03",
        ["Intervals__UploadMachineSyncTimes"] = "00:00:03", ["Intervals__UploadInstallationHistory"] = "00:00:03",
        ["Intervals__UploadLogs"] = "00:00:03", ["Intervals__UploadProductAppData"] = "00:00:03",
        ["Intervals__Client__SyncMachineInfo"] = "00:00:03", ["Intervals__Client__CheckForUpdates"] = "00:00:03",
        ["Intervals__Client__UploadMachineSyncTimes"] = "00:00:03", ["Intervals__Client__UploadInstallationHistory"] = "00:00:03",
        ["Intervals__Client__UploadLogs"] = child ? "1.00:00:00" : "00:00:03", ["Intervals__Client__UploadProductAppData"] = "00:00:03",
    };

    /// <summary>Starts the stand-in on <paramref name="port" /> (on the shipped data unless <paramref name="dataDir" /> is given) and waits until it answers.</summary>
    public static async Task<ServiceProcess> StartMitevexAsync(ushort port, string stateDir, string? dataDir = null)
    {
        string[] command = ["dotnet", MitevexDll, "--urls", $"http://127.0.0.1:{port}", $"--Mitevex:StateDir={stateDir}"];
        var mitevex = ServiceProcess.Start(dataDir is null ? command : [.. command, $"--Mitevex:DataDir={dataDir}"], port: port);
        await mitevex.WaitUntilAnsweringAsync($"http://127.0.0.1:{port}/mitevex/v1/IsAlive");
        return mitevex;
    }

    /// <summary>Stops the stand-in: it does not read its console, so it is killed.</summary>
    public static async Task StopMitevexAsync(ServiceProcess? mitevex)
    {
        if (mitevex is null)
            return;
        if (!mitevex.Process.HasExited)
            mitevex.Process.Kill(entireProcessTree: true);
        await mitevex.DisposeAsync();
    }

    /// <summary>What the stand-in on <paramref name="port" /> received and keeps (its state.json).</summary>
    public static async Task<JsonElement> ReceivedAsync(ushort port)
    {
        using var http = new HttpClient();
        return await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/mitevex/v1/Received");
    }

    public async Task InitializeAsync()
    {
        Mitevex = await StartMitevexAsync(MitevexPort, MitevexState);
        Parent = ServiceProcess.Start(["unshare", "-u", "sh", "-c", "hostname localhost && exec dotnet \"$0\"", ServiceProcess.ServiceDll],
            port: ParentPort, environment: Environment(child: false));
        await Parent.WaitUntilAnsweringAsync(Parent.BaseUrl + "IsAlive");
        Child = await ServiceProcess.StartServiceAsync(port: ChildPort, environment: Environment(child: true));

        var registered = await Ui(Parent).RegisterWithMitevexAsync(RegistrationCode);
        Assert.True(registered == MitevexStatusCode.OK, $"{registered}\n{Parent.Output}\n{Mitevex.Output}");
        var connected = await Ui(Child).ConnectToParentAsync($"http://127.0.0.1:{ParentPort}");
        Assert.True(connected == MitevexStatusCode.OK, $"{connected}\n{Child.Output}\n{Parent.Output}");
    }

    /// <summary>A UI client of the service (the client reads CYRETIX_TCP_PORT at each call).</summary>
    public CyretixRequestService Ui(ServiceProcess service) => service.CreateClient(1);

    /// <summary>What the stand-in received and keeps (its state.json).</summary>
    public Task<JsonElement> ReceivedAsync() => ReceivedAsync(MitevexPort);

    /// <summary>Polls until the condition holds (scheduled jobs run every few seconds).</summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int seconds = 30)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(500))
            if (await condition())
                return true;
        return await condition();
    }

    public async Task DisposeAsync()
    {
        foreach (var process in new[] { Child, Parent })
            if (process != null)
                await process.DisposeAsync();
        await StopMitevexAsync(Mitevex);
        try { Directory.Delete(MitevexState, recursive: true); } catch (IOException) { }
    }
}
