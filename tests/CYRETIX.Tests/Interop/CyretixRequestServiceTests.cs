using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CYRETIX.Interop.Http;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Http;
using MITEVEX.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRETIX.Tests.Interop;

public class CyretixRequestServiceTests
{
    /// <summary>A tiny HTTP server on 127.0.0.1 answering every request with <c>handle</c>.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly HttpListener _listener = new();
        public readonly Uri Origin;

        public Listener(Func<HttpListenerContext, Task> handle)
        {
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Origin = new Uri($"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/");
            tcp.Stop();
            _listener.Prefixes.Add(Origin.ToString());
            _listener.Start();
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    await handle(context);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    [Fact]
    public async Task TokensAreKeptPerOriginRenewedFromResponsesAndReacquiredOnBearerRejection()
    {
        var childId = Guid.NewGuid();
        var sentTokens = new List<string?>();
        var sentMachineIds = new List<string?>();
        using var parent = new Listener(async c =>
        {
            if (c.Request.Url!.AbsolutePath == "/cyretix/v1/AuthenticateWithCyretix")
            {
                c.Response.Headers["Authorization"] = "token-1";
                return;
            }
            var token = c.Request.Headers["Authorization"];
            sentTokens.Add(token);
            sentMachineIds.Add(c.Request.Headers[MitevexHeaders.MachineId]);
            if (token is not ("Bearer token-1" or "Bearer token-2"))
            {
                c.Response.StatusCode = 401;
                c.Response.Headers["WWW-Authenticate"] = "Bearer";
                return;
            }
            c.Response.Headers["Authorization"] = "Bearer token-2";
            await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($"\"{childId}\""));
        });
        using var otherParent = new Listener(c =>
        {
            c.Response.Headers["Authorization"] = "other-token";
            return Task.CompletedTask;
        });
        var service = new CyretixRequestService(1, "CyretixChild", new(), new ServiceCollection().BuildServiceProvider()) { MachineId = Guid.NewGuid() };
        var changes = new List<(string Origin, string Token)>();
        service.TokenChanged += (_, change) => changes.Add(change);
        var parentUri = new Uri(parent.Origin, "cyretix/v1/");

        var (machineId, status) = await service.RequestCyretixChildMachineIdAsync(new MachineInformationDto(), controllerUriOverride: parentUri);
        await service.RequestCyretixChildMachineIdAsync(new MachineInformationDto(), controllerUriOverride: parentUri);
        await service.AuthenticateWithCyretixParentAsync(new Uri(otherParent.Origin, "cyretix/v1/"));

        Assert.Equal((childId, MitevexStatusCode.OK), (machineId, status));
        Assert.Equal([null, "Bearer token-1", "Bearer token-2"], sentTokens);
        Assert.All(sentMachineIds, id => Assert.Equal(service.MachineId.ToString(), id));
        string parentOrigin = MitevexEndpointManager.Origin(parentUri), otherOrigin = MitevexEndpointManager.Origin(otherParent.Origin);
        Assert.Equal([(parentOrigin, "token-1"), (parentOrigin, "token-2"), (otherOrigin, "other-token")], changes);
        Assert.Equal("token-2", service.TokenFor(parentOrigin));
    }

    [Fact]
    public async Task PackageStreamHandsTheHeadersOverBeforeTheBodyAndEndsWithTheTrailerStatus()
    {
        var package = new InstallPackageInformationDto { PackageId = Guid.NewGuid(), Name = "pkg" };
        // Content [1,2,3], an empty keep-alive segment, content [4,5], end of stream with status 200
        byte[] body = [1, 3, 0, 0, 0, 1, 2, 3, 2, 1, 2, 0, 0, 0, 4, 5, 0, 200, 0, 0, 0];
        using var mitevex = new Listener(async c =>
        {
            if (c.Request.Url!.AbsolutePath != "/mitevex/v1/RequestInstallationPackage" || c.Request.QueryString["packageId"] != package.PackageId.ToString())
            {
                c.Response.StatusCode = 404;
                return;
            }
            c.Response.StatusCode = 261;
            c.Response.Headers[MitevexHeaders.InstallPackageInfo] = JsonSerializer.Serialize(package);
            c.Response.Headers[MitevexHeaders.FileSizeBytes] = "5";
            await c.Response.OutputStream.WriteAsync(body);
        });
        var provider = new ServiceCollection().AddSingleton(new MitevexEndpointManager(mitevex.Origin.ToString(), null)).BuildServiceProvider();
        var service = new CyretixRequestService(1, "CyretixChild", new(), provider);
        var events = new List<string>();

        var status = await service.RequestInstallationPackageAsync(package.PackageId,
            (info, size, headers) => events.Add($"{info.PackageId} {info.Name} {size} {headers![MitevexHeaders.FileSizeBytes]}"),
            buffer => events.Add(string.Join(",", buffer.ToArray())));
        var missingStatus = await service.RequestInstallationPackageAsync(Guid.NewGuid(), (_, _, _) => events.Add("header"), _ => events.Add("body"));

        Assert.Equal(MitevexStatusCode.OK, status);
        Assert.Equal([$"{package.PackageId} pkg 5 5", "1,2,3", "4,5"], events);
        Assert.Equal(404, (int)missingStatus);
    }
}
