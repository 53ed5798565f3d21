/*
 * Wraps one periodic job with its own schedule: an optional repository predicate gates it, a run
 * callback produces a status, and an interval callback sets when it is next due. The worker calls
 * TryExecuteIntervalAsync on each pass, which returns early until the due time arrives, while
 * ExecuteNowAsync runs the job at once. State carried between calls is the next due time and the
 * count of interval-driven runs.
 */
using MITEVEX.Common.Enums;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Serilog.Context;

namespace CYRETIX.Service;

public class ScheduledExecutable
{
    private readonly IServiceProvider _provider;
    public readonly string Name;
    private readonly Func<ICyretixRepository, bool>? _predicate;
    private readonly Func<ExecutionParameters, TimeSpan> _interval;
    private readonly Func<ExecutionParameters, Task<(object? Output, MitevexStatusCode Status)>> _execute;

    /// <summary>
    /// Counts interval-driven runs only; passed to both callbacks as IntervalExecutionIndex before
    /// being incremented.
    /// </summary>
    public int ExecIndex;
    /// <summary>
    /// Null means run on the next check: it starts null and is reset whenever the predicate fails.
    /// </summary>
    private DateTime? _nextExecutionTime;

    public ScheduledExecutable(string name, Func<ICyretixRepository, bool>? predicate,
        Func<ExecutionParameters, TimeSpan> interval, Func<ExecutionParameters, Task<(object? Output, MitevexStatusCode Status)>> execute, IServiceProvider provider)
    {
        _provider = provider;
        Name = name;

        _predicate = predicate;
        _interval = interval;
        _execute = execute;
    }

    /// <summary>
    ///     Attempts to execute the given subprocess if the conditions for this SAP's execution are met.
    /// </summary>
    /// <returns>
    ///     A tuple containing the Request ID and Status of the executed object. If execution was not attempted, the returned
    ///     UUID will be null when the MitevexStatus is 604 Service Side Termination or 260 Awaiting next interval for execution.
    /// </returns>
    private async Task<(Guid? RequestId, MitevexStatusCode Status)> TryExecuteAsync(bool bypassInterval, CancellationToken stoppingToken)
    {
        // requested to cancel
        if (stoppingToken.IsCancellationRequested)
            return (null, MitevexStatusCode.ServiceSideTermination);

        //Validating the Execution Time
        if (!bypassInterval)
            if (_nextExecutionTime is not null)
                if (_nextExecutionTime > DateTime.Now)
                    return (null, MitevexStatusCode.AwaitingNextExecInterval);

        var repository = _provider.GetRequiredService<ICyretixRepository>();

        //Validating Sql Predicate
        if (_predicate is not null && !_predicate.Invoke(repository))
        {
            // Clearing the due time makes the job run on the first pass after the predicate
            // matches again, rather than at a stale schedule.
            _nextExecutionTime = null;
            return (null, MitevexStatusCode.SqlConditionDoesNotMatch);
        }

        //Startup check
        _nextExecutionTime ??= DateTime.Now;

        var requestId = Guid.NewGuid();
        using (LogContext.PushProperty("RequestId", requestId))
        using (LogContext.PushProperty("ExecutableName", Name))
        {
            var parameters = new ExecutionParameters { RequestId = requestId, Repository = repository, IntervalExecutionIndex = ExecIndex, BypassInterval = bypassInterval };
            Log.Verbose("{ExecutableName} is executing... Parameters: {@Parameters}", Name, parameters);

            (var output, var status) = await _execute.Invoke(parameters);
            var interval = _interval.Invoke(parameters);
            // The next due time is advanced from the previous due time, not from now, so run
            // length does not shift the schedule: due at 10:00 with a 5 minute interval gives
            // 10:05 even if the run ended at 10:02. MaxValue maps to DateTime.MaxValue, avoiding
            // overflow and stopping interval runs. If the run callback throws, this line is
            // skipped and the job stays due.
            _nextExecutionTime = interval == TimeSpan.MaxValue ? DateTime.MaxValue : _nextExecutionTime.Value + interval;
            Log.Debug("{ExecutableName} executed with the following Status: {Status} and Output: {@Output}. Interval: {Interval}, NextExecutionTime: {NextExecutionTime}",
                Name, status, output, interval, _nextExecutionTime);

            if (!bypassInterval)
                ExecIndex++;
            return (requestId, status);
        }
    }

    public async Task<(Guid? RequestId, MitevexStatusCode Status)> ExecuteNowAsync(CancellationToken stoppingToken) => await TryExecuteAsync(true, stoppingToken);
    public async Task<(Guid? RequestId, MitevexStatusCode Status)> TryExecuteIntervalAsync(CancellationToken stoppingToken) => await TryExecuteAsync(false, stoppingToken);
}
