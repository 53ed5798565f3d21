using System;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// An installation of a product version on a machine.
    /// </summary>
    public class InstallationHistory
    {
        public int MachineInformationId { get; set; }

        public int ProductId { get; set; }

        public DateTime InstallDateTimeUtc { get; set; }

        public int? InstallPackageInformationId { get; set; }

        /// <summary>
        /// The time the product reported that the version is installed.
        /// </summary>
        public DateTime? ReportDateTimeUtc { get; set; }

        public Version? Version { get; set; }

        public bool IsSyncedWithServer { get; set; }

        public MachineInformation MachineInformation { get; set; }

        public Product Product { get; set; }

        public InstallPackageInformation? InstallPackageInformation { get; set; }
    }
}
