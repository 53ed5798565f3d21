/*
 * One entry in a machine's product install history: the machine, the product, the install time,
 * the package, an optional report time and the version. All six values go to the ValueEquatable
 * base.
 */
using System;
using System.Collections.Generic;

namespace MITEVEX.Common.Models;

public class MachineProductInstallationHistoryDto : ValueEquatable
{
    public MachineInformationDto MachineInformation { get; set; }
    public ProductDto Product { get; set; }
    public DateTime InstallDateTimeUtc { get; set; }
    public InstallPackageInformationDto InstallPackageInformation { get; set; }
    public DateTime? ReportDateTimeUtc { get; set; }
    public Version Version { get; set; }

    public MachineProductInstallationHistoryDto()
    {
    }

    /// <summary>
    /// reportDateTimeUtc defaults to null, which is the default of DateTime?, and version also
    /// defaults to null, so only the first four arguments are needed.
    /// </summary>
    public MachineProductInstallationHistoryDto(MachineInformationDto machineInformation, ProductDto product, DateTime installDateTimeUtc, InstallPackageInformationDto installPackageInformation, DateTime? reportDateTimeUtc = default, Version version = null)
    {
        MachineInformation = machineInformation;
        Product = product;
        InstallDateTimeUtc = installDateTimeUtc;
        InstallPackageInformation = installPackageInformation;
        ReportDateTimeUtc = reportDateTimeUtc;
        Version = version;
    }

    protected override IEnumerable<object> GetPropertyValues()
    {
        return new object[] { MachineInformation, Product, InstallDateTimeUtc, InstallPackageInformation, ReportDateTimeUtc, Version };
    }
}
