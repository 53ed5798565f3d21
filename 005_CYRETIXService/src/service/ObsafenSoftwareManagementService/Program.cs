using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CYRETIX.Service;

public class Program
{
    public static async Task Main(string[] args)
    {
        AppDomain.CurrentDomain.UnhandledException += Braretec.Common.Logging.ExceptionLogger.LogUnhandledException;
        TaskScheduler.UnobservedTaskException += Braretec.Common.Logging.ExceptionLogger.LogUnobservedTaskException;

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddHostedService<CyretixService>();
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "ObsafenSoftwareManagementService";
        });

        var host = builder.Build();
        host.Run();
    }
}
