/*
 * Runs every scheduled executable in turn, then waits the configured threshold, repeating until
 * the host signals stop.
 */
using CYRETIX.Service.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace CYRETIX.Service;

public class WorkerService : BackgroundService
{
    private readonly AppConfig _config;
    private readonly ExecutableService _executable;

    public WorkerService(AppConfig config, ExecutableService executable)
    {
        Log.Verbose("Initializing WorkerService...");
        _config = config;
        _executable = executable;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Log.Verbose("WorkerService is starting...");
        try
        {
            stoppingToken.Register(() => Log.Verbose("WorkerService has received the command to exit."));
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var executable in _executable.ScheduledExecutables)
                {
                    try
                    {
                        // Each job decides for itself whether it is due; the call returns early
                        // when it is not.
                        await executable.TryExecuteIntervalAsync(stoppingToken);
                    }
                    catch (Exception ex) when (!stoppingToken.IsCancellationRequested) // one failed run does not end the schedule
                    {
                        Log.Error(ex, "{ExecutableName} failed.", executable.Name);
                    }
                }
                // Cancellation makes this delay throw, which ends the loop; exceptions raised
                // after stop is requested also pass the catch filter above and leave through the
                // finally block.
                await Task.Delay(_config.Intervals.ExecutionThreshold, stoppingToken);
            }
        }
        finally
        {
            Log.Verbose("WorkerService has exited.");
        }
    }
}
