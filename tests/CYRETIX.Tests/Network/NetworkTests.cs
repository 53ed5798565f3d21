using System.IO.Hashing;
using System.Text.Json;
using CYRETIX.Interop.Http;
using CYRETIX.Tests.Service;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Xunit;

namespace CYRETIX.Tests.Network;

/// <summary>The jobs that go through MITEVEX (the stand-in) or a parent CYRETIX, on a parent and a child service.</summary>
[Collection(ServiceProcess.Collection)]
public class NetworkTests(NetworkFixture f) : IClassFixture<NetworkFixture>
{
    private static readonly Guid DemoToolPackage = Guid.Parse("3f6c1d2e-1002-4a00-8000-000000000100");
    private string ParentUrl => $"http://127.0.0.1:{NetworkFixture.ParentPort}";

    private async Task<Guid> ChildMachineIdAsync() => (await f.Ui(f.Child).GetCyretixStateAsync()).CyretixState!.MachineId!.Value;

    private static bool Has(JsonElement received, string property, Func<JsonElement, bool> match)
        => received.GetProperty(property) is var p && (p.ValueKind == JsonValueKind.Array ? p.EnumerateArray() : p.EnumerateObject().Select(o => o.Value)).Any(match);

    private static string Id(Guid id) => id.ToString();

    /// <summary>A client as a child CYRETIX of <paramref name="url" /> (role CyretixChild).</summary>
    internal static async Task<CyretixRequestService> AsChildOfAsync(string url)
    {
        var provider = new ServiceCollection().AddSingleton(new MitevexEndpointManager(NetworkFixture.MitevexUrl, url)).BuildServiceProvider();
        var client = new CyretixRequestService(1, "CyretixChild", new(), provider);
        Assert.Equal(MitevexStatusCode.OK, await client.AuthenticateWithCyretixParentAsync(MitevexEndpointManager.BuildCyretixParentUri(new Uri(url))));
        return client;
    }

    [Fact]
    public async Task Registration_refuses_a_wrong_code()
    {
        Assert.Equal(MitevexStatusCode.Cmn_NotAuthorizedForThisResource, await f.Ui(f.Parent).RegisterWithMitevexAsync(999999));

        var state = (await f.Ui(f.Parent).GetCyretixStateAsync()).CyretixState!;
        Assert.True(state.IsRegistered);
        Assert.Contains(state.RegisteredEntities, e => e.GlobalId == 5001);
        Assert.True((await f.ReceivedAsync()).GetProperty("registrations").TryGetProperty(Id(state.MachineId!.Value), out _));
    }

    [Fact]
    public async Task RemoveRegisteredEntity_unregisters_the_parent_which_registers_again()
    {
        var parentId = (await f.Ui(f.Parent).GetCyretixStateAsync()).CyretixState!.MachineId!.Value;
        try
        {
            Assert.Equal(MitevexStatusCode.OK, await f.Ui(f.Parent).UnregisterAsync(5001));
            Assert.False((await f.ReceivedAsync()).GetProperty("registrations").TryGetProperty(Id(parentId), out _));
            Assert.Equal(MitevexStatusCode.CyretixNotConfigured, await f.Ui(f.Parent).UnregisterAsync(5001)); // its only entity is gone
        }
        finally
        {
            Assert.Equal(MitevexStatusCode.OK, await f.Ui(f.Parent).RegisterWithMitevexAsync(NetworkFixture.RegistrationCode));
        }
        Assert.True((await f.ReceivedAsync()).GetProperty("registrations").TryGetProperty(Id(parentId), out _));
    }

    [Fact]
    public async Task ConnectToParent_by_connection_code_refuses_an_unknown_code()
    {
        var (code, status) = await f.Ui(f.Parent).GetConnectionCodeAsync();
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(code!.Code, (await f.Ui(f.Parent).GetCyretixStateAsync()).CyretixState!.ConnectionCode?.Code);

        Assert.Equal(MitevexStatusCode.Status404NotFound, await f.Ui(f.Child).ConnectToParentAsync(code.Code == 111111 ? 222222 : 111111));
        Assert.Equal(MitevexStatusCode.OK, await f.Ui(f.Child).ConnectToParentAsync(code.Code));

        // The network configuration behind the code names the parent's host (localhost here) and port
        var state = (await f.Ui(f.Child).GetCyretixStateAsync()).CyretixState!;
        Assert.True(state.HasParent);
        Assert.Equal($"http://localhost:{NetworkFixture.ParentPort}", state.CyretixParentUrl);
    }

    [Fact]
    public async Task ConnectToParent_by_uri_fails_for_an_unreachable_parent_and_gets_a_machine_id_through_the_parent()
    {
        Assert.True((await f.Ui(f.Child).ConnectToParentAsync($"http://127.0.0.1:{NetworkFixture.UnusedPort}")).IsErrorCode());
        Assert.False((await f.Ui(f.Child).GetCyretixStateAsync()).CyretixState!.IsConfigured);

        Assert.Equal(MitevexStatusCode.OK, await f.Ui(f.Child).ConnectToParentAsync(ParentUrl));
        var childId = await ChildMachineIdAsync();
        var parentId = (await f.Ui(f.Parent).GetCyretixStateAsync()).CyretixState!.MachineId!.Value;

        // RequestCyretixChildMachineId went through the parent to MITEVEX; the machine information followed right after
        var received = await f.ReceivedAsync();
        var child = received.GetProperty("childMachines").GetProperty(Id(childId));
        Assert.Equal(Id(parentId), child.GetProperty("cyretixParentMachineId").GetString());
        Assert.True(await NetworkFixture.EventuallyAsync(async () =>
            (await f.ReceivedAsync()).GetProperty("machineInformation").TryGetProperty(Id(childId), out _)));
    }

    [Fact]
    public async Task ConnectToParent_by_network_configuration()
    {
        var network = new NetworkConfigurationDto(null, "127.0.0.1", NetworkFixture.ParentPort, []);
        Assert.Equal(MitevexStatusCode.OK, await f.Ui(f.Child).ConnectToParentAsync(network));
        var parentUrl = (await f.Ui(f.Child).GetCyretixStateAsync()).CyretixState!.CyretixParentUrl;
        Assert.True(parentUrl == ParentUrl, f.Child.Output);
    }

    [Fact]
    public async Task ProductVersions_are_propagated_to_MITEVEX_then_served_from_the_cache()
    {
        var (propagated, status) = await f.Ui(f.Child).GetProductVersionsAsync(propagate: true);
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Contains(propagated!, v => v.Product.Name == "DemoApp" && v.InstallPackage?.Version == new Version(2, 0, 0, 0));

        var (cached, cachedStatus) = await f.Ui(f.Child).GetProductVersionsAsync(propagate: false);
        Assert.Equal(MitevexStatusCode.OK, cachedStatus);
        Assert.Contains(cached!, v => v.Product.Name == "DemoApp" && v.InstallPackage?.Version == new Version(2, 0, 0, 0));
    }

    [Fact]
    public async Task SynchronizeMachineInformation_reaches_MITEVEX_through_the_parent()
    {
        var (_, status) = await f.Ui(f.Child).SynchronizeMachineInformationAsync(propagate: true);
        Assert.True(status.IsSuccessStatusCode(), status.ToString());
        var childId = await ChildMachineIdAsync();
        Assert.True(await NetworkFixture.EventuallyAsync(async () =>
            (await f.ReceivedAsync()).GetProperty("machineInformation").TryGetProperty(Id(childId), out _)));
    }

    [Fact]
    public async Task UploadInactiveLogs_of_the_child_reach_MITEVEX_and_leave_the_child()
    {
        await Task.Delay(3000); // a (re)connected child runs its scheduled log upload once right away; let that pass
        var log = Path.Combine(f.Child.CyretixData, "Logs", "cyretix_20200101.json");
        await File.WriteAllTextAsync(log, "{\"@m\":\"an old day\"}\n");

        var (result, status) = await f.Ui(f.Child).UploadLogsAsync(propagate: true);
        Assert.Equal(MitevexStatusCode.OK, status);
        var uploaded = Assert.Single(result!, s => s.Item.EndsWith("cyretix_20200101.json"));
        Assert.True(uploaded.Status.IsSuccessStatusCode());
        Assert.Empty(Directory.GetFiles(f.Child.CyretixData, "cyretix_20200101.json", SearchOption.AllDirectories)); // neither in Logs nor in Logs/Upload
        Assert.Contains(Directory.GetFiles(f.Child.CyretixData, "cyretix_*.json", SearchOption.AllDirectories), p => !p.EndsWith("cyretix_20200101.json")); // today's log stays
        Assert.True(Has(await f.ReceivedAsync(), "logs", l => l.GetString()!.EndsWith("cyretix_20200101.json")));
    }

    [Fact]
    public async Task Scheduled_UploadLogs_of_the_parent_reach_MITEVEX()
    {
        await File.WriteAllTextAsync(Path.Combine(f.Parent.CyretixData, "Logs", "cyretix_20200202.json"), "{\"@m\":\"an old day\"}\n");
        Assert.True(await NetworkFixture.EventuallyAsync(async () =>
            Has(await f.ReceivedAsync(), "logs", l => l.GetString()!.EndsWith("cyretix_20200202.json"))));
    }

    [Fact]
    public async Task Installation_history_sync_times_and_app_data_of_the_child_reach_MITEVEX_on_their_intervals()
    {
        var app = f.Child.CreateClient(1001);
        Assert.True((await app.ReportInstalledVersionAsync(new Version(1, 0, 0, 0))).IsSuccessStatusCode());
        Assert.True((await app.SetProductApplicationData("{\"seats\":3}")).IsSuccessStatusCode());
        var childId = Id(await ChildMachineIdAsync());

        Assert.True(await NetworkFixture.EventuallyAsync(async () =>
        {
            var received = await f.ReceivedAsync();
            return Has(received, "installationHistory", h => h.GetProperty("machineInformation").GetProperty("machineId").GetString() == childId
                                                             && h.GetProperty("product").GetProperty("productId").GetInt32() == 1001)
                   && received.GetProperty("machineSyncTimes").TryGetProperty(childId, out _)
                   && Has(received, "applicationData", d => d.GetProperty("machineId").GetString() == childId
                                                           && d.GetProperty("appData").GetString() == "{\"seats\":3}");
        }), (await f.ReceivedAsync()).ToString());
    }

    [Fact]
    public async Task Packages_are_downloaded_by_the_child_through_the_parent()
    {
        // Scheduled DownloadSoftwareUpdates: the child keeps the latest packages, as MITEVEX built them
        var mitevexPackage = Path.Combine(f.MitevexState, "packages", "demoapp-2.0.0.0.aip");
        var childPackage = Path.Combine(f.Child.CyretixData, "InstallPackages", "ObsafenDemo", "DemoApp_2.0.0.0.aip");
        Assert.True(await NetworkFixture.EventuallyAsync(() => Task.FromResult(File.Exists(childPackage)
            && File.ReadAllBytes(childPackage).SequenceEqual(File.ReadAllBytes(mitevexPackage)))));

        // RequestInstallationPackage as a child of the parent
        var asChild = await AsChildOfAsync(ParentUrl);
        var bytes = new MemoryStream();
        InstallPackageInformationDto? info = null;
        var status = await asChild.RequestInstallationPackageAsync(DemoToolPackage, (i, _, _) => info = i, buffer => bytes.Write(buffer.Span));
        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal(File.ReadAllBytes(Path.Combine(f.MitevexState, "packages", "demotool-1.0.0.0.aip")), bytes.ToArray());
        Assert.Equal(Crc32.Hash(bytes.ToArray()), info!.Crc32Hash);

        // GetRemoteDownloadProgress as a child of the child: relayed to the parent, which downloads nothing of this package
        var asGrandchild = await AsChildOfAsync($"http://127.0.0.1:{NetworkFixture.ChildPort}");
        Assert.Equal(MitevexStatusCode.DownloadInProgressNotFound, await asGrandchild.GetRemoteDownloadProgressAsync(DemoToolPackage, _ => Task.CompletedTask));
    }
}
