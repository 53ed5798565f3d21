using System.ComponentModel.DataAnnotations;
using MITEVEX.Common.Installation.Models;
using Braretec.Common.Configuration;
using CYRETIX.Common;
using Microsoft.Extensions.Configuration;

namespace CYRETIX.Service.Configuration;

/// <summary>
///     CYRETIX Service Configuration.
/// </summary>
public class AppConfig : AppConfiguration
{
    #region Properties

    /// <summary>
    /// Binds this type from the given configuration and passes the optional section name to the
    /// base helper unchanged.
    /// </summary>
    public static AppConfig         From(IConfiguration configuration, string? sectionName = null) => From<AppConfig>(configuration, sectionName);
    /// <summary>
    /// Each section starts as a fresh instance, so its defaults below stand wherever configuration
    /// leaves a value unset.
    /// </summary>
    public         PropertyCacheConfig PropertyCache            { get; init; } = new();
    public         ConnectionStringsConfig ConnectionStrings    { get; init; } = new();
    public         HttpConfig              Http                 { get; init; } = new();
    public         IntervalsConfig         Intervals            { get; init; } = new();
    public         AuthenticationConfig    Authentication       { get; init; } = new();
    public         InstallationConfig      Installation         { get; init; } = new();
    public         WmiConfig               Wmi                  { get; init; } = new();

    /// <summary>
    /// The Range check rejects zero and negative package counts.
    /// </summary>
    public class PropertyCacheConfig
    {
        /// <summary>
        /// Defines the amount of latest product packages to keep downloaded locally per product.
        /// </summary>
        [Range(1, int.MaxValue)]
        public int KeepLatestPackages { get; init; } = 2;
    }

    /// <summary>
    /// The null! default cannot pass the Required check, so the template must come from
    /// configuration and be non-empty.
    /// </summary>
    public class ConnectionStringsConfig
    {
        /// <summary>
        ///     Connection string template for CYRETIX's underlying database.
        ///     Refer to <see cref="CyretixEnvironment" /> to access some environment variables related to this configuration value.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string CyretixDatabaseTemplate { get; init; } = null!;
    }

    /// <summary>
    /// Both values are Required and must pass the Url check, which accepts only http, https or ftp
    /// addresses. The template is checked as written, placeholders included.
    /// </summary>
    public class HttpConfig
    {
        /// <summary>
        ///     The API base URL of the Obsafen Device Manager (MITEVEX) server.
        /// </summary>
        [Required]
        [Url]
        public string MitevexUrl { get; init; } = null!;

        /// <summary>
        ///     URL template for this service. Refer to <see cref="CyretixEnvironment" /> to access some environment variables related
        ///     to this configuration value.
        /// </summary>
        [Required]
        [Url]
        public string CyretixHostUrlTemplate { get; init; } = null!;
    }

    /// <summary>
    /// These are the server-side schedules. With the 1-day defaults each task runs once per day
    /// here, while clients use the shorter values in Client.
    /// </summary>
    public class IntervalsConfig
    {
        public TimeSpan ExecutionThreshold         { get; init; } = TimeSpan.FromMinutes(1);
        public TimeSpan SyncMachineInfo            { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan CheckForUpdates            { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan UploadMachineSyncTimes     { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan UploadInstallationHistory  { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan UploadLogs                 { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan UploadProductAppData       { get; init; } = TimeSpan.FromHours(24);
        public TimeSpan InstallAutomaticUpdates    { get; init; } = TimeSpan.FromHours(2);
        public TimeSpan SelfUpdateStartupDelay     { get; init; } = TimeSpan.FromMinutes(5);
        public TimeSpan CleanupUtilStartupDelay    { get; init; } = TimeSpan.FromMinutes(2);

        /*
         * We will offer clients more leeway when performing these tasks to lower the amount
         * of traffic that would accumulate on the server throughout the day. When we're not
         * around, the offices are usually pretty quiet, so this should be an optimal time for clients
         * to check-in.
         *
         * These configurations are ignored on the server. They will carry to all clients through
         * the State object.
         */
        public ClientIntervalsConfig Client { get; init; } = new();

        /// <summary>
        /// At the 4-hour defaults every client runs each task six times per day, against once per
        /// day on the server.
        /// </summary>
        public class ClientIntervalsConfig
        {
            public TimeSpan SyncMachineInfo           { get; init; } = TimeSpan.FromHours(4);
            public TimeSpan CheckForUpdates           { get; init; } = TimeSpan.FromHours(4);
            public TimeSpan UploadMachineSyncTimes    { get; init; } = TimeSpan.FromHours(4);
            public TimeSpan UploadInstallationHistory { get; init; } = TimeSpan.FromHours(4);
            public TimeSpan UploadLogs                { get; init; } = TimeSpan.FromHours(4);
            public TimeSpan UploadProductAppData      { get; init; } = TimeSpan.FromHours(4);
        }
    }

    /// <summary>
    /// Issuer and Audience default to null!, so both must be configured and non-empty. ClockSkew
    /// widens both ends of the lifetime check: with 5 minutes, a token is accepted from 5 minutes
    /// before its nbf until 5 minutes after its exp.
    /// </summary>
    public class AuthenticationConfig
    {
        /// <summary>
        ///     Issuer assigns who is issuing this service instance with its own set of tokens with an independent signing key. This
        ///     ensures that a token signed by the MITEVEX signing key does not get accepted by this service if it is intended for another
        ///     service.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string Issuer { get; init; } = null!;

        /// <summary>
        ///     Audience assigns to what service the token is intended for, this will keep tokens scoped to a service, so a token
        ///     valid for one service should not be accepted by another service's verification.
        /// </summary>
        [Required(AllowEmptyStrings = false)]
        public string Audience { get; init; } = null!;

        /// <summary>
        ///     By default, the ClockSkew is FIVE minutes for validating the "nbf"/"exp" claims. If you have a tighter requirement,
        ///     then that can be set here. For example, you do not want a token to be considered valid 5 minutes after "nbf" claim,
        ///     in that case you set ClockSkew to TimeSpan.Zero.
        ///     This issue is critical in cases when your server is in the cloud and your token is issued by an on-premise STS. In
        ///     this case, a time difference of over 5 minutes may be possible.
        ///     Refer to this SO thread for more information:
        ///     https://stackoverflow.com/questions/38585937/c-sharp-net-core-web-api-authorization-with-jwt-lifetimevalidator-invalid
        /// </summary>
        public TimeSpan ClockSkew { get; init; } = TimeSpan.FromMinutes(5);

        /// <summary>
        ///     Defines how long a signed JWT stays valid before it expires.
        /// </summary>
        public TimeSpan Lifetime { get; init; } = TimeSpan.FromDays(14);
    }

    public class InstallationConfig
    {
        /// <summary>
        /// Default expiration timeout for an automated installation.
        /// </summary>
        public TimeSpan DefaultTimeout { get; init; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Empty unless configuration supplies entries; each instance gets its own list.
        /// </summary>
        public List<InstallVariable> InstallVariables { get; init; } = [];

        /// <summary>
        /// Threshold to determine if a product's installation is still in progress,, or if it has failed. This allows CYRETIX enough
        /// time to properly track the installation process as opposed to having to always wait for a timeout and monitor the
        /// installers with a separate service.
        /// </summary>
        public TimeSpan HistoryUpdateThreshold { get; init; } = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// With the defaults, retrying every 10 seconds for 5 minutes allows about 30 attempts before
    /// giving up.
    /// </summary>
    public class WmiConfig
    {
        // The following two configurations determine how WMI connection attempts are handled in the Installer.

        /// <summary>
        /// This is the interval between WMI connection retries.
        /// </summary>
        public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(10);

        /// <summary>
        /// This is the maximum amount of time to give up retries. WMI connections usually fail at startup time when we
        /// try to launch the installer immediately upon computer startup. However, WMI connections do connect just fine
        /// within the first few minutes after startup.
        /// </summary>
        public TimeSpan GiveUpAfter { get; init; } = TimeSpan.FromMinutes(5);
    }

    #endregion
}
