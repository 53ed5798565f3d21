using System.Text.Json;
using CYRETIX.Common;
using CYRETIX.Common.Communication;
using CYRETIX.Interop.Extensions;
using CYRETIX.Interop.Http.Options;
using CYRETIX.Interop.Interfaces;
using CYRETIX.Tests.Network;
using CYRETIX.Tests.Service;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using Xunit;

namespace CYRETIX.Tests.Application;

/// <summary>
///     The MITEVEX stand-in and one CYRETIX service registered with it, for the tests of <see cref="ApplicationTests" />.
///     The service runs from its executable (as installed), so that StartCyretixAsync finds it running.
/// </summary>
public sealed class ApplicationFixture : IAsyncLifetime
{
    public const ushort MitevexPort = 62103, ServicePort = 62140, UnconfiguredPort = 62141;

    private readonly string _mitevexState = Directory.CreateTempSubdirectory("mitevex-test-").FullName;
    public readonly string InstallRoot = Directory.CreateTempSubdirectory("obsafen-products-").FullName;
    public ServiceProcess Mitevex { get; private set; } = null!;
    public ServiceProcess Service { get; private set; } = null!;

    public Dictionary<string, string> Environment() => new()
    {
        ["Http__MitevexUrl"] = $"http://127.0.0.1:{MitevexPort}",
        ["OBSAFEN_INSTALL_ROOT"] = InstallRoot,
    };

    public async Task InitializeAsync()
    {
        Mitevex = await NetworkFixture.StartMitevexAsync(MitevexPort, _mitevexState);
        Service = ServiceProcess.Start([Path.ChangeExtension(ServiceProcess.ServiceDll, null)], port: ServicePort, environment: Environment());
        await Service.WaitUntilAnsweringAsync(Service.BaseUrl + "IsAlive");
        Assert.Equal(MitevexStatusCode.OK, await Service.CreateClient(1).RegisterWithMitevexAsync(NetworkFixture.RegistrationCode));
    }

    /// <summary>What an Obsafen application gets from AddCyretixServices(productId), talking to the service on the port.</summary>
    public static ICyretixRequests App(int productId, ushort port = ServicePort)
    {
        System.Environment.SetEnvironmentVariable(CyretixEnvironment.TcpPortVariable, port.ToString());
        return new ServiceCollection().AddCyretixServices(productId).BuildServiceProvider().GetRequiredService<ICyretixRequests>();
    }

    /// <summary>What the stand-in received and keeps.</summary>
    public Task<JsonElement> ReceivedAsync() => NetworkFixture.ReceivedAsync(MitevexPort);

    public async Task DisposeAsync()
    {
        if (Service != null)
            await Service.DisposeAsync();
        await NetworkFixture.StopMitevexAsync(Mitevex);
        foreach (var folder in new[] { _mitevexState, InstallRoot })
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { }
    }
}

[Collection(ServiceProcess.Collection)]
public class ApplicationTests(ApplicationFixture fixture) : IClassFixture<ApplicationFixture>
{
    private const int DemoApp = 1001, DemoTool = 1002, UnknownProduct = 9999;

    [Fact]
    public async Task Alive_state_and_machine_id()
    {
        var app = ApplicationFixture.App(DemoApp);
        var (version, aliveStatus) = await app.IsCyretixAliveAsync(new PollingOptions { RequestInterval = TimeSpan.FromMilliseconds(200), GiveUpAfter = TimeSpan.FromSeconds(5) });
        Assert.Equal(MitevexStatusCode.OK, aliveStatus);
        Assert.NotNull(version);

        var (state, stateStatus) = await app.GetCyretixStateAsync();
        Assert.Equal(MitevexStatusCode.OK, stateStatus);
        Assert.True(state!.IsConfigured);
        Assert.Equal((state.MachineId, MitevexStatusCode.OK), await app.GetMachineIdAsync());
    }

    [Fact]
    public async Task Reported_version_is_uploaded_to_MITEVEX()
    {
        // A version no package has, so that no install by the service has recorded it already
        var status = await ApplicationFixture.App(DemoTool).ReportInstalledVersionAsync(new Version(1, 0, 0, 1));
        Assert.True(status == MitevexStatusCode.OK, $"{status}\n{fixture.Service.Output}");

        // The service uploads its installation history at once (after the request has ended)
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; await Task.Delay(500))
            if ((await fixture.ReceivedAsync()).GetProperty("installationHistory").EnumerateArray()
                .Any(h => h.GetProperty("product").GetProperty("productId").GetInt32() == DemoTool && h.GetProperty("version").GetString() == "1.0.0.1"))
                return;
        Assert.Fail("MITEVEX did not receive the reported version.\n" + fixture.Service.Output);
    }

    [Fact]
    public async Task Latest_version_from_MITEVEX_and_from_the_cache()
    {
        // The stand-in answers two versions of DemoApp; the latest is 2.0.0.0
        var app = ApplicationFixture.App(DemoApp);
        Assert.Equal((new Version(2, 0, 0, 0), MitevexStatusCode.OK), await app.GetLatestVersionAsync(propagate: true));
        Assert.Equal((new Version(2, 0, 0, 0), MitevexStatusCode.OK), await app.GetLatestVersionAsync());
    }

    [Fact]
    public async Task Application_data_is_stored_and_read_back()
    {
        var app = ApplicationFixture.App(DemoApp);
        Assert.Equal(MitevexStatusCode.OK, await app.SetProductApplicationData("{\"setting\":1}"));
        Assert.Equal(MitevexStatusCode.OK, await app.SetProductApplicationData("{\"setting\":2}"));
        Assert.Equal(("{\"setting\":2}", MitevexStatusCode.OK), await app.GetCurrentProductApplicationData());
    }

    [Fact]
    public async Task Without_a_validation_map_a_product_is_perpetual()
    {
        var app = ApplicationFixture.App(DemoApp);
        var (licenses, status) = await app.GetProductLicenses(propagate: true);
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Empty(licenses!);
        Assert.Equal((LicenseExpirationDto.Perpetual, MitevexStatusCode.OK), await app.GetLicenseExpirationTime());
    }

    [Fact]
    public async Task With_a_validation_map_and_no_licence_a_product_is_unlicensed()
    {
        // DemoTool is validated by its own licence, which the stand-in (a licence server that refuses) never grants
        var app = ApplicationFixture.App(DemoTool);
        Assert.Equal((LicenseExpirationDto.Unlicensed, MitevexStatusCode.OK), await app.GetLicenseExpirationTime(propagate: true));
        var (licenses, status) = await app.GetProductLicenses(allLicenses: false);
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Empty(licenses!);
    }

    [Fact]
    public async Task Install_update_now_installs_the_version_with_progress()
    {
        var app = ApplicationFixture.App(DemoApp);
        await app.GetLatestVersionAsync(propagate: true); // as an application asks first (the scheduled run may not have fetched the versions yet)
        var progress = new List<InstallProgressDto>();
        var status = await app.InstallUpdateNowAsync(new Version(2, 0, 0, 0), progressCallback: p => { lock (progress) progress.Add(p); return Task.CompletedTask; },
            installMode: InstallMode.Silent, startCyretixUiIfNotRunning: false);

        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(InstallState.Complete, progress.Last().InstallState);
        Assert.Equal("2.0.0.0", File.ReadAllText(Path.Combine(fixture.InstallRoot, "DemoApp", "version.txt")).Trim());
    }

    [Fact]
    public async Task Start_finds_the_running_service_and_starts_the_UI_from_the_install_folder()
    {
        Assert.False(fixture.Service.Process.HasExited); // else StartCyretixAsync would start a service on this machine's data
        var app = ApplicationFixture.App(DemoApp);
        // An application runs from its own folder; CYRETIX_INSTALL_DIR names CYRETIX's, here one without a UI at first
        var installDir = Directory.CreateTempSubdirectory("cyretix-install-").FullName;
        System.Environment.SetEnvironmentVariable(CyretixEnvironment.InstallDirVariable, installDir);
        try
        {
            Assert.Equal(MitevexStatusCode.OK_NoAction, await new CyretixWindowsCommunication().StartServiceAsync());
            Assert.Equal(MitevexStatusCode.OK, await app.StartCyretixAsync());
            Assert.Equal(MitevexStatusCode.FileNotFound, await app.StartCyretixUiAsync(showUI: true));

            // The UI (a program that waits, in its place) runs hidden: a plain start leaves it, a start that asks for the window starts it
            var ui = File.CreateSymbolicLink(Path.Combine(installDir, Path.GetFileName(CyretixEnvironment.Component.UserInterface)), "/bin/sleep").FullName;
            using var hidden = System.Diagnostics.Process.Start(ui, "30");
            Assert.Equal(MitevexStatusCode.OK_NoAction, await app.StartCyretixUiAsync());
            Assert.Equal(MitevexStatusCode.OK, await app.StartCyretixUiAsync(showUI: true));
            hidden.Kill();
        }
        finally
        {
            System.Environment.SetEnvironmentVariable(CyretixEnvironment.InstallDirVariable, null);
            Directory.Delete(installDir, true);
        }
    }

    [Fact]
    public async Task An_unknown_product_has_no_version_and_no_data()
    {
        var app = ApplicationFixture.App(UnknownProduct);
        Assert.Equal((null, MitevexStatusCode.NotFound), await app.GetLatestVersionAsync());
        Assert.Equal((null, MitevexStatusCode.NotFound), await app.GetCurrentProductApplicationData());
    }

    [Fact]
    public async Task A_service_that_is_not_configured_refuses_applications()
    {
        await using var service = ServiceProcess.Start(["dotnet", ServiceProcess.ServiceDll], port: ApplicationFixture.UnconfiguredPort,
            environment: fixture.Environment());
        var app = ApplicationFixture.App(DemoApp, ApplicationFixture.UnconfiguredPort);

        // Polls while the service starts
        var (_, aliveStatus) = await app.IsCyretixAliveAsync(new PollingOptions { RequestInterval = TimeSpan.FromMilliseconds(500), GiveUpAfter = TimeSpan.FromSeconds(90) });
        Assert.Equal(MitevexStatusCode.OK_NotConfigured, aliveStatus);

        Assert.Equal(MitevexStatusCode.CyretixNotConfigured, await app.ReportInstalledVersionAsync(new Version(1, 0, 0, 0)));
        Assert.Equal(MitevexStatusCode.CyretixNotConfigured, (await app.GetLatestVersionAsync()).Status);
        Assert.Equal(MitevexStatusCode.CyretixNotConfigured, (await app.GetLicenseExpirationTime()).Status);
        Assert.Equal(MitevexStatusCode.CyretixNotConfigured, (await app.GetMachineIdAsync()).Status);
    }
}
