using System.Net.NetworkInformation;
using System.Net.Sockets;
using Braretec.Windows;
using MITEVEX.Common.Models;

namespace CYRETIX.Common.Data;

public static class HardwareInfoProvider
{
    /// <summary>
    ///     A new WMI reader on each access, so that every attempt queries the WMI again.
    /// </summary>
    public static WMI WMI => new();

    public static HardwareInformationDto LocalHardwareInfo
    {
        get
        {
            WMI wmi = WMI;
            return new HardwareInformationDto(
                wmi.ComputerName,
                wmi.OSManufacturer,
                wmi.OSCaption,
                wmi.OSVersion,
                wmi.OSArchitecture,
                wmi.OSSerialNumber,
                wmi.ComputerManufacturer,
                wmi.ProcessorId,
                wmi.ProcessorName,
                wmi.BaseBoardManufacturer,
                wmi.BaseBoardProduct,
                wmi.BaseBoardVersion,
                (long)wmi.TotalPhysicalMemory);
        }
    }

    /// <summary>
    ///     The host name, the CYRETIX TCP port and the IPv4 addresses of this machine's active network interfaces.
    /// </summary>
    public static NetworkConfigurationDto GetLocalNetworkInfo()
    {
        List<IPAddressDto> addresses = [];
        foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
            {
                if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                    addresses.Add(new IPAddressDto(networkInterface.Id, networkInterface.Name,
                        address.Address.ToString(), address.IPv4Mask.ToString()));
            }
        }

        return new NetworkConfigurationDto(null, Environment.MachineName, CyretixEnvironment.Hosting.TcpPort, addresses);
    }
}
