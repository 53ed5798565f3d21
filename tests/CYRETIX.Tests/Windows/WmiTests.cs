using Braretec.Windows;
using Xunit;

namespace CYRETIX.Tests.Windows;

public class WmiTests
{
    // The database key and the machine registration rest on these values (Linux: through stubs/System.Management).
    [Fact]
    public void EnsureAvailable_ReadsMachineIdAndProcessorOfThisMachine()
    {
        var wmi = new WMI();

        wmi.EnsureAvailable();

        string uuidFile = File.Exists("/sys/class/dmi/id/product_uuid") ? "/sys/class/dmi/id/product_uuid" : "/etc/machine-id";
        if (!OperatingSystem.IsWindows())
            Assert.Equal(Guid.Parse(File.ReadAllText(uuidFile).Trim()), wmi.MachineId);
        Assert.NotEqual(Guid.Empty, wmi.MachineId);
        Assert.False(string.IsNullOrWhiteSpace(wmi.ProcessorId));
        Assert.False(string.IsNullOrWhiteSpace(wmi.ProcessorName));
        Assert.True(wmi.NumberOfLogicalProcessors >= 1);
        Assert.True(wmi.TotalPhysicalMemory > 0);
        Assert.False(string.IsNullOrWhiteSpace(wmi.OSCaption));
    }
}
