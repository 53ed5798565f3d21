/*
 * Starts the process as a Windows service host running CyretixService, after routing unhandled and
 * unobserved task exceptions to shared logging handlers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CYRETIX.Service;

public class Program
{
    public static async Task Main(string[] args)
    {
        // Handlers are attached before the host is built so failures during host setup reach them
        // too.
        AppDomain.CurrentDomain.UnhandledException += MITEVEX.Common.Extensions.ExceptionLogging.HandleUnhandledException;
        TaskScheduler.UnobservedTaskException += MITEVEX.Common.Extensions.ExceptionLogging.HandleUnobservedTaskException;

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddHostedService<CyretixService>();
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "ObsafenSoftwareManagementService";
        });

        var host = builder.Build();
        // Blocks until the host shuts down.
        host.Run();
    }
}
