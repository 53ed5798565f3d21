/*
 * Extension methods attach a BraretecContext to Serilog configuration and write startup machine
 * details. Both enrichment entry points go through AddBraretecContextProperties. InitializeLog
 * builds one message template from whichever details are supplied. LogCurrentContext pushes the
 * caller's location onto the ambient log context until its returned handle is disposed.
 */
using Serilog;
using Serilog.Context;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Serilog.Configuration;

namespace Braretec.Logging
{
    public static class LoggingExtensions
    {
        public static LoggerConfiguration EnrichWithBraretecContext(this LoggerConfiguration config, BraretecContext context)
        {
            return AddBraretecContextProperties(context, config);
        }

        public static LoggerConfiguration WithBraretecContext(this LoggerEnrichmentConfiguration enrichment, BraretecContext context)
        {
            // FromLogContext is needed so the property pushed by LogCurrentContext reaches events.
            // It returns the parent configuration, and the fixed properties are then added to
            // that.
            var config = enrichment.FromLogContext();
            config = AddBraretecContextProperties(context, config);
            return config;
        }

        private static LoggerConfiguration AddBraretecContextProperties(BraretecContext context, LoggerConfiguration config)
        {
            // Reflection picks up each public property, so a property added to BraretecContext
            // becomes a log property without any change here. Today these are ApplicationName,
            // ApplicationVersion and SessionId.
            var props = typeof(BraretecContext).GetProperties();
            foreach (var prop in props)
            {
                // Enrich.WithProperty returns the root configuration, so reassigning config keeps
                // the chain going.
                config = config.Enrich.WithProperty(prop.Name, prop.GetValue(context));
            }

            return config;
        }

        public static void InitializeLog(this ILogger log,
            string computerName = null,
            string operatingSystem = null,
            string osVersion = null,
            string osArchitecture = null,
            string osLanguage = null,
            string computerManufacturer = null,
            string computerModelFamily = null,
            string computerModel = null,
            uint? numberOfProcessors = null,
            uint? numberOfLogicalProcessors = null,
            double? physicalMemoryInGB = null,
            string domain = null,
            string workgroup = null)
        {
            var objects = new List<object>();
            var msg = new StringBuilder();

            // Each template line and its argument are added together, which keeps positional
            // arguments aligned with placeholders. A null parameter drops both. For example,
            // passing only computerName and domain yields two placeholders and two arguments.
            void AppendIfNotNull(string message, object value)
            {
                if (value != null)
                {
                    msg.AppendLine(message);
                    objects.Add(value);
                }
            }

            msg.AppendLine("Initializing log...");

            AppendIfNotNull("Computer name:         {ComputerName}", computerName);
            AppendIfNotNull("Operating system:      {OS}", operatingSystem);
            AppendIfNotNull("OS version:            {OSVersion}", osVersion);
            AppendIfNotNull("OS architecture:       {OSArchitecture}", osArchitecture);
            AppendIfNotNull("OS language:           {OSLanguage}", osLanguage);
            AppendIfNotNull("Computer manufacturer: {ComputerManufacturer}", computerManufacturer);
            AppendIfNotNull("Computer model family: {ComputerModelFamily}", computerModelFamily);
            AppendIfNotNull("Computer model:        {ComputerModel}", computerModel);
            AppendIfNotNull("# processors:          {NumberOfProcessors}", numberOfProcessors);
            AppendIfNotNull("# logical processors:  {NumberOfLogicalProcessors}", numberOfLogicalProcessors);
            AppendIfNotNull("Physical memory (GB):  {PhysicalMemory}", physicalMemoryInGB);
            AppendIfNotNull("Domain:                {Domain}", domain);
            AppendIfNotNull("Workgroup:             {Workgroup}", workgroup);

            // If every detail is null, nothing is logged, not even the heading line.
            if (objects.Count > 0)
            {
                log.Information(msg.ToString(), objects.ToArray());
            }
        }
        /// <summary>
        /// Passing true destructures ContextInfo into its three fields instead of calling ToString.
        /// </summary>
        public static System.IDisposable LogCurrentContext(
            [CallerFilePath] string filePath = null,
            [CallerMemberName] string memberName = null,
            [CallerLineNumber] int lineNumber = 0)
            => LogContext.PushProperty("~ContextInfo", new ContextInfo(filePath, memberName, lineNumber), true);
    }
}
