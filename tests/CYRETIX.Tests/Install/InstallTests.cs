using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CYRETIX.Common.Installation;
using CYRETIX.Common.Ipc;
using CYRETIX.Tests.Network;
using CYRETIX.Tests.Service;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using Xunit;

namespace CYRETIX.Tests.Install;

/// <summary>
///     The MITEVEX stand-in (started on a copy of its data plus a broken package) and a CYRETIX service
///     registered with it (code 123456), installing into their own OBSAFEN_INSTALL_ROOT.
/// </summary>
public sealed class InstallEnvironment : IAsyncLifetime
{
    public const string DemoApp1 = "3f6c1d2e-1001-4a00-8000-000000000100";
    public const string DemoApp2 = "3f6c1d2e-1001-4a00-8000-000000000200";
    public const string DemoTool1 = "3f6c1d2e-1002-4a00-8000-000000000100";
    public const string Broken1 = "3f6c1d2e-1003-4a00-8000-000000000100";

    public readonly string Root = Directory.CreateTempSubdirectory("cyretix-install-").FullName;
    public string DataDir => Path.Combine(Root, "mitevex-data");
    public string InstallRoot => Path.Combine(Root, "products");
    public ServiceProcess Mitevex { get; private set; } = null!;
    public ServiceProcess Service { get; private set; } = null!;
    public ushort MitevexPort { get; init; } = 62102;
    public ushort ServicePort { get; init; } = 62130;
    /// <summary>The service's variables; by default no scheduled job runs after the start (a job's download races an install).</summary>
    public Dictionary<string, string> Environment { get; init; } = new() { ["Intervals__ExecutionThreshold"] = "01:00:00" };

    /// <summary>Writes the stand-in's data: the shipped data, <paramref name="versions" /> only, and a broken package.</summary>
    public void WriteData(params string[] versions)
    {
        CopyDirectory(Path.Combine(ServiceProcess.RepositoryRoot, "stubs", "Mitevex", "data"), DataDir);
        var broken = Path.Combine(DataDir, "packages", "demobroken-1.0.0.0");
        Directory.CreateDirectory(broken);
        File.WriteAllText(Path.Combine(broken, "procedure.json"), "{ \"ProcedureVersion\": 1, \"Steps\": [ ");

        var file = Path.Combine(DataDir, "mitevex.json");
        var json = JsonNode.Parse(File.ReadAllText(file), documentOptions: new() { CommentHandling = System.Text.Json.JsonCommentHandling.Skip })!;
        var product = json["products"]![0]!.DeepClone();
        product["productId"] = 1003;
        product["name"] = "DemoBroken";
        json["products"]!.AsArray().Add(product);
        json["versions"]!.AsArray().Add(new JsonObject { ["productId"] = 1003, ["version"] = "1.0.0.0", ["packageId"] = Broken1,
            ["package"] = "demobroken-1.0.0.0", ["releaseDateTimeUtc"] = "2025-01-01T00:00:00Z" });
        foreach (var version in json["versions"]!.AsArray().ToList())
            if (versions.Length > 0 && !versions.Contains((string)version!["packageId"]!))
                json["versions"]!.AsArray().Remove(version);
        File.WriteAllText(file, json.ToJsonString());
    }

    /// <summary>(Re)starts the stand-in on the data folder; its state folder (registrations) stays.</summary>
    public async Task StartMitevexAsync()
    {
        await NetworkFixture.StopMitevexAsync(Mitevex);
        Mitevex = await NetworkFixture.StartMitevexAsync(MitevexPort, Path.Combine(Root, "mitevex-state"), DataDir);
    }

    public async Task InitializeAsync()
    {
        if (!Directory.Exists(DataDir))
            WriteData();
        await StartMitevexAsync();
        Environment["Http__MitevexUrl"] = $"http://127.0.0.1:{MitevexPort}";
        Environment["OBSAFEN_INSTALL_ROOT"] = InstallRoot;
        Service = await ServiceProcess.StartServiceAsync(Directory.CreateDirectory(Path.Combine(Root, "cyretix")).FullName, ServicePort, Environment);
        Assert.Equal(MitevexStatusCode.OK, await Service.CreateClient(1).RegisterWithMitevexAsync(123456));
        Assert.Equal(MitevexStatusCode.OK, (await Service.CreateClient(1).GetProductVersionsAsync()).Status);
    }

    public string? InstalledVersion(string product)
    {
        var file = Path.Combine(InstallRoot, product, "version.txt");
        return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
    }

    public async Task DisposeAsync()
    {
        if (Service is not null)
            await Service.DisposeAsync();
        await NetworkFixture.StopMitevexAsync(Mitevex);
        try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }
}

[Collection(ServiceProcess.Collection)]
public class InstallTests(InstallEnvironment env) : IClassFixture<InstallEnvironment>
{
    /// <summary>A stand-in for the UI's side of "CyretixInstallationIpc": runs the request as the UI does (UiIpcHosts).</summary>
    private (CancellationTokenSource Stop, List<InstallRequestDto> Requests) ServeUi(Task? hold = null)
    {
        var stop = new CancellationTokenSource();
        var requests = new List<InstallRequestDto>();
        var ui = new IpcController<InstallRequestDto, InstallProgressDto>("CyretixInstallationIpc");
        _ = Task.Run(() => ui.ServeAsync(async (request, respond) =>
        {
            lock (requests) requests.Add(request);
            // The UI sees the service's data folder where the test bound it
            request.FilePathOverride = request.InstallPackage.FilePath.Replace(ServiceProcess.DataMount, env.Service.DataRoot);
            await (hold ?? Task.CompletedTask);
            return await AipInstaller.InstallAsync("", request, [], progress => { respond(progress); return Task.CompletedTask; });
        }, stop.Token));
        return (stop, requests);
    }

    private async Task<(MitevexStatusCode Status, List<InstallProgressDto> Progress)> InstallAsync(InstallRequestDto request)
    {
        var progress = new List<InstallProgressDto>();
        var status = await env.Service.CreateClient(1).InstallUpdateAsync(request, p => { lock (progress) progress.Add(p); return Task.CompletedTask; });
        return (status, progress);
    }

    [Fact]
    public async Task Install_update_and_uninstall_run_through_the_service()
    {
        var (status, progress) = await InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoApp1)));
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal("1.0.0.0", env.InstalledVersion("DemoApp"));
        Assert.Contains(progress, p => p.InstallState == InstallState.Downloaded);
        Assert.Contains(progress, p => p.InstallState == InstallState.Complete);
        Assert.Equal(new Version(1, 0, 0, 0), await LocalVersion(1001));

        // Recorded and uploaded: the stand-in receives the installation history
        for (var i = 0; i < 40 && !(await History()).Contains(InstallEnvironment.DemoApp1); i++)
            await Task.Delay(250);
        Assert.Contains(InstallEnvironment.DemoApp1, await History());

        (status, _) = await InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoApp2)));
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal("2.0.0.0", env.InstalledVersion("DemoApp"));

        // Uninstall is handed to the UI over the pipe
        var (stop, requests) = ServeUi();
        using (stop)
        {
            System.Environment.SetEnvironmentVariable("OBSAFEN_INSTALL_ROOT", env.InstallRoot);
            (status, _) = await InstallAsync(new InstallRequestDto(1001, new Version(2, 0, 0, 0)) { InstallMode = InstallMode.Uninstall });
            stop.Cancel();
        }
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(InstallMode.Uninstall, Assert.Single(requests).InstallMode);
        Assert.Null(env.InstalledVersion("DemoApp"));

        // A version whose package is unknown is only recorded as no longer installed
        (status, _) = await InstallAsync(new InstallRequestDto(1001, new Version(9, 9)) { InstallMode = InstallMode.Uninstall });
        Assert.Equal(MitevexStatusCode.OK_NoAction, status); // already recorded so by the uninstall above
        Assert.Null(await LocalVersion(1001));
    }

    /// <summary>The installed version as the UI's product card and the scheduled updates see it: installed, else from the history.</summary>
    private async Task<Version?> LocalVersion(int productId)
    {
        var product = (await env.Service.CreateClient(1).GetProductVersionsAsync()).AvailableProductVersions!
            .First(v => v.Product.ProductId == productId).Product;
        return product.LocalInstalledVersion ?? product.LocalHistoryVersion;
    }

    private async Task<string> History() => (await NetworkFixture.ReceivedAsync(env.MitevexPort)).ToString();

    [Fact]
    public async Task Interactive_install_without_a_UI_gives_UiNotFound()
    {
        var (status, _) = await InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoTool1)));
        Assert.Equal(MitevexStatusCode.Error_UiNotFound, status);
    }

    [Fact]
    public async Task Malformed_package_is_refused_and_discarded()
    {
        var (status, _) = await InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.Broken1)));
        Assert.Equal(MitevexStatusCode.AipMalformed, status);
        Assert.Empty(Directory.GetFiles(Path.Combine(env.Service.CyretixData, "InstallPackages"), "DemoBroken*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task A_relayed_download_cut_half_way_fails_and_the_next_request_gets_the_whole_package()
    {
        // A large DemoApp 1.0.0.0 that the service has not downloaded (no scheduled job runs): a child's request is relayed from MITEVEX
        var relay = new InstallEnvironment { MitevexPort = 62138, ServicePort = 62132 };
        try
        {
            relay.WriteData(InstallEnvironment.DemoApp1);
            File.WriteAllBytes(Path.Combine(relay.DataDir, "packages", "demoapp-1.0.0.0", "payload.bin"), RandomNumberGenerator.GetBytes(45 << 20));
            await relay.InitializeAsync();
            var asChild = await NetworkTests.AsChildOfAsync($"http://127.0.0.1:{relay.ServicePort}");
            var package = Guid.Parse(InstallEnvironment.DemoApp1);

            // MITEVEX goes away once the service has begun to cache the package: the relayed stream ends with a failure
            var request = asChild.RequestInstallationPackageAsync(package, (_, _, _) => { }, _ => { });
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(relay.Service.CyretixData, "InstallPackages", "ObsafenDemo", "DemoApp_1.0.0.0.aip")), 30000));
            relay.Mitevex.Process.Kill();
            Assert.Equal(MitevexStatusCode.Failure, await request);

            // MITEVEX is back: the same request gets MITEVEX's package, without a restart of the service
            await relay.StartMitevexAsync();
            var bytes = new MemoryStream();
            Assert.Equal(MitevexStatusCode.Installation_RequestedInstallation, // downloaded and cached, not installed
                await asChild.RequestInstallationPackageAsync(package, (_, _, _) => { }, buffer => bytes.Write(buffer.Span)));
            Assert.Equal(File.ReadAllBytes(Path.Combine(relay.Root, "mitevex-state", "packages", "demoapp-1.0.0.0.aip")), bytes.ToArray());
        }
        finally
        {
            await relay.DisposeAsync();
        }
    }

    [Fact]
    public async Task Second_install_of_a_product_while_one_runs_joins_it()
    {
        var release = new TaskCompletionSource();
        var (stop, requests) = ServeUi(release.Task);
        using (stop)
        {
            System.Environment.SetEnvironmentVariable("OBSAFEN_INSTALL_ROOT", env.InstallRoot);
            var first = InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoTool1)));
            for (var i = 0; i < 80 && requests.Count == 0; i++)
                await Task.Delay(250);
            var second = InstallAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoTool1)));
            await Task.Delay(1000);
            release.SetResult();
            Assert.Equal(MitevexStatusCode.OK, (await first).Status);
            Assert.Equal(MitevexStatusCode.OK, (await second).Status);
            stop.Cancel();
        }
        Assert.Single(requests);
        Assert.Equal("1.0.0.0", env.InstalledVersion("DemoTool"));
    }

    [Fact]
    public async Task Scheduled_jobs_update_an_installed_product_and_clean_up_the_utilities()
    {
        var utilities = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "Utility")).FullName;
        var scheduled = new InstallEnvironment
        {
            MitevexPort = 62139, ServicePort = 62131,
            Environment =
            {
                ["Intervals__ExecutionThreshold"] = "00:00:01", ["Intervals__CheckForUpdates"] = "00:00:02",
                ["Intervals__InstallAutomaticUpdates"] = "00:00:02", ["Intervals__SelfUpdateStartupDelay"] = "00:00:01",
                ["Intervals__CleanupUtilStartupDelay"] = "00:00:01",
            },
        };
        try
        {
            scheduled.WriteData(InstallEnvironment.DemoApp1);
            await scheduled.InitializeAsync();
            // Let the first DownloadSoftwareUpdates fetch the package (a download running beside an install races it)
            for (var i = 0; i < 60 && !scheduled.Service.Output.Contains("DownloadSoftwareUpdates executed"); i++)
                await Task.Delay(500);
            var status = await scheduled.Service.CreateClient(1).InstallUpdateAsync(new InstallRequestDto(Guid.Parse(InstallEnvironment.DemoApp1)));
            Assert.Equal(MitevexStatusCode.OK, status);
            Assert.Equal("1.0.0.0", scheduled.InstalledVersion("DemoApp"));

            // The stand-in offers 2.0.0.0 from now on: DownloadSoftwareUpdates fetches it, InstallAutomaticUpdates installs it, once
            scheduled.WriteData(InstallEnvironment.DemoApp1, InstallEnvironment.DemoApp2);
            await scheduled.StartMitevexAsync();
            for (var i = 0; i < 120 && scheduled.InstalledVersion("DemoApp") != "2.0.0.0"; i++)
                await Task.Delay(500);
            Assert.Equal("2.0.0.0", scheduled.InstalledVersion("DemoApp"));
            await Task.Delay(5000);
            Assert.Single(scheduled.Service.Output.Split('\n'), line => line.Contains("install DemoApp version 2.0.0.0"));
            Assert.False(Directory.Exists(utilities));
        }
        finally
        {
            await scheduled.DisposeAsync();
        }
    }
}
