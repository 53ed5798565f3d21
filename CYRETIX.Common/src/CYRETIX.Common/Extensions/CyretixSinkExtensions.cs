using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Compact;

namespace CYRETIX.Common.Extensions;

public static class CyretixSinkExtensions
{
    /// <summary>
    ///     Writes compact JSON log files "{prefix}{date}.json" into <see cref="CyretixConstants.AppData.Logs" />, one file a
    ///     day; files of past days are the inactive logs that are uploaded.
    /// </summary>
    public static LoggerConfiguration CyretixSink(this LoggerSinkConfiguration sinkConfiguration, string prefix,
        LogEventLevel restrictedToMinimumLevel) =>
        sinkConfiguration.File(new CompactJsonFormatter(),
            Path.Combine(CyretixConstants.AppData.Logs.Directory, prefix + ".json"),
            restrictedToMinimumLevel,
            rollingInterval: RollingInterval.Day);

    /// <summary>
    ///     The same sink, at the level "Serilog:MinimumLevel:Default" of <paramref name="configuration" /> (Verbose if unset).
    /// </summary>
    public static LoggerConfiguration CyretixSink(this LoggerSinkConfiguration sinkConfiguration, string prefix,
        IConfiguration configuration) =>
        sinkConfiguration.CyretixSink(prefix,
            Enum.TryParse(configuration["Serilog:MinimumLevel:Default"], out LogEventLevel level) ? level : LogEventLevel.Verbose);
}
