using CYRETIX.Common.Helpers;

namespace CYRETIX.Common;

/// <summary>
///     The environment of this CYRETIX installation: the hosting endpoint (read from the machine's environment variables)
///     and the paths of the CYRETIX components.
/// </summary>
public static class CyretixEnvironment
{
    public const string HostnameVariable = "CYRETIX_HOSTNAME";
    public const string TcpPortVariable = "CYRETIX_TCP_PORT";
    public const string InstallDirVariable = "CYRETIX_INSTALL_DIR";

    public static class Hosting
    {
        public const string DefaultHostname = "127.0.0.1";
        public const ushort DefaultTcpPort = 62110;

        public static string Hostname =>
            MachineEnvironment.Get(HostnameVariable) is { Length: > 0 } hostname ? hostname : DefaultHostname;

        public static ushort TcpPort =>
            ushort.TryParse(MachineEnvironment.Get(TcpPortVariable), out var port) && port > 0 ? port : DefaultTcpPort;
    }

    public static class Component
    {
        private static readonly string _exe = OperatingSystem.IsWindows() ? ".exe" : "";

        /// <summary>CYRETIX's install folder (an application calls from its own): the machine's variable, else this component's folder.</summary>
        public static string InstallDir =>
            MachineEnvironment.Get(InstallDirVariable) is { Length: > 0 } installDir ? installDir : AppContext.BaseDirectory;
        public static string Service => Path.Combine(InstallDir, "CYRETIX.Service" + _exe);
        public static string ServiceStarter => Path.Combine(InstallDir, "CYRETIX.ServiceStarter" + _exe);
        public static string UserInterface => Path.Combine(InstallDir, "Obsafen Software Manager" + _exe);
        public static string InstallAgent => Path.Combine(InstallDir, "CYRETIX.InstallAgent" + _exe);

        /// <summary>
        ///     The install-time utilities: a copy of the install folder that can replace the files of the install folder.
        /// </summary>
        public static class Utility
        {
            public static string UtilityDir => Path.Combine(InstallDir, "Utility");
            public static string InstallAgent => Path.Combine(UtilityDir, "CYRETIX.InstallAgent" + _exe);
            public static string UpdateMonitor => Path.Combine(UtilityDir, "CYRETIX.UpdateMonitor" + _exe);
        }
    }
}
