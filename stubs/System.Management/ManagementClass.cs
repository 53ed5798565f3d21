// Stand-in for System.Management on Linux (the package only throws there): answers the WMI classes
// Braretec.Windows.WMI reads from this machine's own data (/proc, /sys/class/dmi/id, /etc/os-release, /etc/machine-id).
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace System.Management;

public class ManagementClass : ManagementBaseObject
{
    private readonly string _className;

    public ManagementClass(string path) : base(new Dictionary<string, object?>()) => _className = path;

    public ManagementObjectCollection GetInstances() => new([new ManagementBaseObject(_className switch
    {
        "Win32_BaseBoard" => BaseBoard(),
        "Win32_Processor" => Processor(),
        "Win32_ComputerSystem" => ComputerSystem(),
        "Win32_ComputerSystemProduct" => new Dictionary<string, object?>
        {
            ["UUID"] = Read("/sys/class/dmi/id/product_uuid") ?? Read("/etc/machine-id")
        },
        "Win32_OperatingSystem" => OperatingSystem(),
        _ => throw new NotSupportedException($"The WMI class {_className} is not answered on this platform.")
    })]);

    private static Dictionary<string, object?> BaseBoard()
    {
        // Without DMI (device-tree machines), the first "vendor,board" entry of the device tree names the board.
        string[] compatible = (Read("/proc/device-tree/compatible") ?? "").Split('\0')[0].Split(',', 2);
        return new()
        {
            ["Manufacturer"] = Read("/sys/class/dmi/id/board_vendor") ?? compatible[0],
            ["Product"] = Read("/sys/class/dmi/id/board_name") ?? compatible.ElementAtOrDefault(1) ?? "",
            ["Version"] = Read("/sys/class/dmi/id/board_version") ?? ""
        };
    }

    private static Dictionary<string, object?> Processor()
    {
        Dictionary<string, string> cpu = CpuInfo().FirstOrDefault() ?? new();
        string[] idFields = ["vendor_id", "cpu family", "model", "stepping", "CPU implementer", "CPU architecture", "CPU variant", "CPU part", "CPU revision"];
        return new()
        {
            ["Name"] = cpu.GetValueOrDefault("model name") ?? $"{RuntimeInformation.ProcessArchitecture} processor",
            ["ProcessorId"] = NullIfEmpty(string.Join("-", idFields.Where(cpu.ContainsKey).Select(k => cpu[k])))
        };
    }

    private static Dictionary<string, object?> ComputerSystem()
    {
        List<Dictionary<string, string>> cpus = CpuInfo();
        string? memTotalKb = File.ReadLines("/proc/meminfo").FirstOrDefault(l => l.StartsWith("MemTotal:"))?.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1];
        string? domain = Read("/proc/sys/kernel/domainname") is { } d && d != "(none)" ? d : null;
        return new()
        {
            ["Manufacturer"] = Read("/sys/class/dmi/id/sys_vendor") ?? "",
            ["Model"] = Read("/sys/class/dmi/id/product_name") ?? "",
            ["TotalPhysicalMemory"] = ulong.Parse(memTotalKb ?? "0") * 1024,
            ["DNSHostName"] = Dns.GetHostName(),
            // As on Windows: a machine in no domain reports its workgroup as Domain and Workgroup.
            ["Domain"] = domain ?? "WORKGROUP",
            ["Workgroup"] = domain == null ? "WORKGROUP" : null,
            ["NumberOfLogicalProcessors"] = (uint)Math.Max(cpus.Count, 1),
            ["NumberOfProcessors"] = (uint)Math.Max(cpus.Select(c => c.GetValueOrDefault("physical id")).Distinct().Count(), 1),
            ["SystemFamily"] = Read("/sys/class/dmi/id/product_family") ?? "",
            ["Name"] = Environment.MachineName,
            ["UserName"] = Environment.UserName
        };
    }

    private static Dictionary<string, object?> OperatingSystem()
    {
        Dictionary<string, string> osRelease = (Read("/etc/os-release") ?? "").Split('\n')
            .Select(l => l.Split('=', 2)).Where(kv => kv.Length == 2)
            .ToDictionary(kv => kv[0], kv => kv[1].Trim('"'));
        return new()
        {
            ["Caption"] = osRelease.GetValueOrDefault("PRETTY_NAME") ?? RuntimeInformation.OSDescription,
            ["BuildNumber"] = Read("/proc/sys/kernel/osrelease"),
            ["Manufacturer"] = osRelease.GetValueOrDefault("VENDOR_NAME") ?? osRelease.GetValueOrDefault("NAME"),
            ["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            ["OSLanguage"] = (uint)(CultureInfo.InstalledUICulture.LCID is 4096 ? 0 : CultureInfo.InstalledUICulture.LCID), // 4096: a culture without a language id
            ["SerialNumber"] = "", // no OS product serial on Linux; WMI answers a string
            ["ServicePackMajorVersion"] = (ushort)0,
            ["ServicePackMinorVersion"] = (ushort)0,
            ["Version"] = osRelease.GetValueOrDefault("VERSION_ID") ?? Environment.OSVersion.Version.ToString(),
            ["OSType"] = (ushort)36 // CIM_OperatingSystem.OSType LINUX
        };
    }

    /// <summary>One dictionary per processor block of /proc/cpuinfo.</summary>
    private static List<Dictionary<string, string>> CpuInfo() => (Read("/proc/cpuinfo") ?? "")
        .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
        .Select(block => block.Split('\n').Select(l => l.Split(':', 2)).Where(kv => kv.Length == 2)
            .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
        .Where(cpu => cpu.ContainsKey("processor"))
        .ToList();

    /// <summary>The trimmed text of a file, or null when it is missing, unreadable or empty.</summary>
    private static string? Read(string path)
    {
        try { return NullIfEmpty(File.ReadAllText(path).Trim('\0', ' ', '\n')); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static string? NullIfEmpty(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
