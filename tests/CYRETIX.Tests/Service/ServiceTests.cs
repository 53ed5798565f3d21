using System.Net;
using System.Net.Http.Json;
using System.Text;
using CYRETIX.Interop.Enums;
using MITEVEX.Common.Authentication;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using Xunit;

namespace CYRETIX.Tests.Service;

[Collection(ServiceProcess.Collection)]
public class ServiceTests
{
    [Fact]
    public async Task Service_starts_answers_its_local_jobs_and_restarts()
    {
        await using var service = await ServiceProcess.StartServiceAsync();

        // Start-up: encrypted database with its write-ahead log (a reader does not fail a save), log files, firewall rule for the port
        var database = Path.Combine(service.CyretixData, "Data", "cyretix.db");
        Assert.NotEqual("SQLite format 3", Encoding.ASCII.GetString(File.ReadAllBytes(database), 0, 15));
        Assert.True(File.Exists(database + "-wal"));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(service.CyretixData, "Logs"), "cyretix_*.json"));
        Assert.Contains($"localport={service.Port}", File.ReadAllText(Path.Combine(service.DataRoot, "netsh.rules")));

        var ui = service.CreateClient(1);
        var (version, status) = await ui.IsCyretixAliveAsync();
        Assert.Equal(MitevexStatusCode.OK_NotConfigured, status);
        Assert.NotNull(version);

        var (state, stateStatus) = await ui.GetCyretixStateAsync();
        Assert.Equal(MitevexStatusCode.OK, stateStatus);
        Assert.False(state!.IsConfigured);

        Assert.Equal(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired, (await ui.GetMachineIdAsync()).Status);
        var (syncResult, syncStatus) = await ui.SynchronizeMachineInformationAsync();
        Assert.Equal(MitevexStatusCode.CyretixNotRegisteredWithMitevexOrCyretixParent, syncStatus);
        Assert.NotNull(syncResult); // an empty result, as the other synchronizations give
        Assert.Equal(MitevexStatusCode.CYRETIX_NotConfigured_ConfigureRequired, (await service.CreateClient(5).GetCyretixStateAsync()).Status);

        var (resetState, resetStatus) = await ui.ResetCyretixAsync(CyretixResetOptions.Config | CyretixResetOptions.Products);
        Assert.Equal(MitevexStatusCode.OK, resetStatus);
        Assert.False(resetState!.IsConfigured);

        // Restart: the service ends with a failure code for its service manager, which starts it again on the same data
        Assert.Equal(MitevexStatusCode.OK, await ui.Restart(TimeSpan.FromSeconds(1)));
        Assert.Equal(1, await service.WaitForExitAsync(TimeSpan.FromSeconds(30)));

        await using var restarted = await ServiceProcess.StartServiceAsync(service.DataRoot, service.Port);
        Assert.Equal(MitevexStatusCode.OK, (await ui.GetCyretixStateAsync()).Status);
        Assert.DoesNotContain("corrupt", restarted.Output);
    }

    [Fact]
    public async Task Authentication_refuses_bad_keys_unconfigured_roles_and_foreign_tokens()
    {
        await using var service = await ServiceProcess.StartServiceAsync();
        using var http = new HttpClient { BaseAddress = new Uri(service.BaseUrl) };

        Task<HttpResponseMessage> AuthenticateAsync(string role, CyretixKey key)
            => http.PostAsJsonAsync("AuthenticateWithCyretix", new AuthenticationInformationDto(1, role, key));

        var valid = CyretixKey.Create();
        var forged = new CyretixKey { Timestamp = valid.Timestamp, Nonce = valid.Nonce, Signature = Convert.ToBase64String(new byte[32]) };

        Assert.Equal(HttpStatusCode.Unauthorized, (await AuthenticateAsync("CyretixUserInterface", forged)).StatusCode);
        Assert.Equal(705, (int)(await AuthenticateAsync("CyretixChild", CyretixKey.Create())).StatusCode);

        var granted = await AuthenticateAsync("CyretixUserInterface", CyretixKey.Create());
        Assert.Equal(HttpStatusCode.OK, granted.StatusCode);
        Assert.NotEmpty(granted.Headers.GetValues("Authorization").Single());

        // A token this service did not sign (or signed before a restart) is refused by the bearer check
        var foreign = granted.Headers.GetValues("Authorization").Single()[..^4] + "AAAA";
        using var request = new HttpRequestMessage(HttpMethod.Get, "GetCyretixState") { Headers = { { "Authorization", "Bearer " + foreign } } };
        var refused = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Contains(refused.Headers.WwwAuthenticate, h => h.Scheme == "Bearer");
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("GetCyretixState")).StatusCode);
    }
}
