using CYRETIX.Common.Helpers;

namespace CYRETIX.Common;

/// <summary>
///     Writes the machine-wide settings that <see cref="CyretixEnvironment" /> reads. <see langword="null" /> restores the default.
/// </summary>
public static class CyretixRegistry
{
    public static void SetHostname(string? hostname) =>
        MachineEnvironment.Set(CyretixEnvironment.HostnameVariable, hostname);

    public static void SetTcpPort(ushort? tcpPort) =>
        MachineEnvironment.Set(CyretixEnvironment.TcpPortVariable, tcpPort?.ToString());
}
