using System.Collections.Concurrent;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Braretec.Common.Logging
{
    /// <summary>
    /// Log properties of the whole process (unlike the async-local LogContext), added to every event by FromGlobalLogContext.
    /// </summary>
    public static class GlobalLogContext
    {
        private static readonly ConcurrentDictionary<string, object> Properties = new ConcurrentDictionary<string, object>();

        public static void PushProperty(string name, object value) => Properties[name] = value;

        public static LoggerConfiguration FromGlobalLogContext(this LoggerEnrichmentConfiguration enrichment) => enrichment.With<GlobalLogContextEnricher>();

        private class GlobalLogContextEnricher : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                foreach (var property in Properties)
                    logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(property.Key, property.Value));
            }
        }
    }
}
