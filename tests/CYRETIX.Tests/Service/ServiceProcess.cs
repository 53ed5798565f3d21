using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using CYRETIX.Common;
using CYRETIX.Interop.Http;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CYRETIX.Tests.Service;

/// <summary>
///     Tests that start processes with <see cref="ServiceProcess" /> and talk to them through clients that read
///     CYRETIX_TCP_PORT of this test process run one at a time.
/// </summary>
[CollectionDefinition(ServiceProcess.Collection, DisableParallelization = true)]
public class ServiceProcessCollection;

/// <summary>
///     A CYRETIX service started as its Program does (the built CYRETIX.Service.dll, copied next to the tests through the
///     project reference), on its own port (CYRETIX_TCP_PORT) and with its own data folder: a temporary folder bound over
///     /usr/share/Obsafen in a mount namespace (unshare -m, as root). stubs/bin (netsh) is on its PATH; stdin stays open,
///     and a line on it stops the service. <see cref="Start" /> can also start any other command the same way.
/// </summary>
public sealed class ServiceProcess : IAsyncDisposable
{
    public const string Collection = "CYRETIX processes";
    public const string DataMount = "/usr/share/Obsafen";

    public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", ".."));
    public static readonly string ServiceDll = Path.Combine(AppContext.BaseDirectory, "CYRETIX.Service.dll");

    private readonly StringBuilder _output = new();
    private readonly bool _ownsDataRoot;

    /// <summary>The folder bound over /usr/share/Obsafen; the service keeps its data in DataRoot/CYRETIX.</summary>
    public string DataRoot { get; }
    public ushort Port { get; }
    public Process Process { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/cyretix/v1/";
    public string CyretixData => Path.Combine(DataRoot, "CYRETIX");

    /// <summary>What the process wrote to stdout and stderr so far.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    private ServiceProcess(string[] command, string? dataRoot, ushort port, IDictionary<string, string>? environment)
    {
        _ownsDataRoot = dataRoot is null;
        DataRoot = dataRoot ?? Directory.CreateTempSubdirectory("cyretix-test-").FullName;
        Port = port == 0 ? FreePort() : port;

        var info = new ProcessStartInfo("unshare")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = DataRoot,
        };
        // sh $0 = the folder to bind; "$@" = the command, which replaces sh (the process id stays the service's).
        foreach (var arg in new[] { "-m", "sh", "-c", $"mkdir -p {DataMount} && mount --bind \"$0\" {DataMount} && exec \"$@\"", DataRoot })
            info.ArgumentList.Add(arg);
        foreach (var arg in command)
            info.ArgumentList.Add(arg);
        info.Environment[CyretixEnvironment.TcpPortVariable] = Port.ToString();
        info.Environment["PATH"] = Path.Combine(RepositoryRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["NETSH_RULES_FILE"] = Path.Combine(DataRoot, "netsh.rules");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
            info.Environment[name] = value;

        Process = new Process { StartInfo = info };
        Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        Process.Start();
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    /// <summary>
    ///     Starts the CYRETIX service and waits until it answers IsAlive. Pass the <paramref name="dataRoot" /> of an
    ///     earlier instance to start on its data again (it is then not deleted on dispose).
    /// </summary>
    public static async Task<ServiceProcess> StartServiceAsync(string? dataRoot = null, ushort port = 0,
        IDictionary<string, string>? environment = null)
    {
        var service = Start(["dotnet", ServiceDll], dataRoot, port, environment);
        await service.WaitUntilAnsweringAsync(service.BaseUrl + "IsAlive");
        return service;
    }

    /// <summary>Starts a command in its own mount namespace, port and data folder, without waiting for it.</summary>
    public static ServiceProcess Start(string[] command, string? dataRoot = null, ushort port = 0,
        IDictionary<string, string>? environment = null)
        => new(command, dataRoot, port, environment);

    /// <summary>Waits until the URL gives any HTTP answer; fails when the process ends first or after the timeout.</summary>
    public async Task WaitUntilAnsweringAsync(string url, TimeSpan? timeout = null)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(90));
        while (DateTime.UtcNow < until)
        {
            if (Process.HasExited)
                throw new InvalidOperationException($"The process ended ({Process.ExitCode}) before it answered.\n{Output}");
            try
            {
                using var _ = await http.GetAsync(url);
                return;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            await Task.Delay(250);
        }
        throw new TimeoutException($"{url} did not answer.\n{Output}");
    }

    /// <summary>
    ///     A client as an application or the UI (product 1) makes it with CyretixRequestService.Create. It reads the
    ///     port from CYRETIX_TCP_PORT, so this sets that variable of the test process to this service's port.
    /// </summary>
    public CyretixRequestService CreateClient(int productId)
    {
        Environment.SetEnvironmentVariable(CyretixEnvironment.TcpPortVariable, Port.ToString());
        return CyretixRequestService.Create(productId, new ServiceCollection().BuildServiceProvider());
    }

    /// <summary>Waits for the process to end; returns its exit code, or null if it still runs after the timeout.</summary>
    public async Task<int?> WaitForExitAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try { await Process.WaitForExitAsync(cts.Token); }
        catch (OperationCanceledException) { return null; }
        return Process.ExitCode;
    }

    /// <summary>Presses Enter on the service's console, which stops it; kills it if it has not ended after the timeout.</summary>
    public async Task StopAsync(TimeSpan? timeout = null)
    {
        if (Process.HasExited)
            return;
        try { await Process.StandardInput.WriteLineAsync(); await Process.StandardInput.FlushAsync(); }
        catch (IOException) { }
        if (await WaitForExitAsync(timeout ?? TimeSpan.FromSeconds(20)) is null)
            Process.Kill(entireProcessTree: true);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        Process.Dispose();
        if (_ownsDataRoot)
            try { Directory.Delete(DataRoot, recursive: true); } catch (IOException) { }
    }

    private static ushort FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return (ushort)((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string SourceDirectory([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
}
