using Braretec.Windows;
using Serilog;
using Serilog.Configuration;

namespace Braretec.Logging.Windows
{
    public static class LoggingExtensions
    {
        public static WMI InitializeLog(this ILogger logger, WMI wmi = null)
        {
            wmi = wmi ?? new WMI();

            logger.InitializeLog(
                wmi.ComputerName,
                wmi.OSCaption, wmi.OSVersion, wmi.OSArchitecture, wmi.OSCultureInfo?.DisplayName,
                wmi.ComputerManufacturer, wmi.ComputerModelFamily, wmi.ComputerModel,
                wmi.NumberOfProcessors, wmi.NumberOfLogicalProcessors,
                wmi.TotalPhysicalMemoryGB,
                wmi.Domain, wmi.Workgroup);

            return wmi;
        }

        public static LoggerConfiguration EnrichWithBraretecContext(this LoggerConfiguration config, string applicationName)
        {
            var applicationVersion = Assembly.GetVersion();
            var sessionId = System.Guid.NewGuid();
            var context = new BraretecContext(applicationName, applicationVersion, sessionId);
            return config.EnrichWithBraretecContext(context);
        }

        public static LoggerConfiguration WithBraretecContext(this LoggerEnrichmentConfiguration enrichment, string applicationName)
        {
            return enrichment.FromLogContext().EnrichWithBraretecContext(applicationName);
        }
    }
}
