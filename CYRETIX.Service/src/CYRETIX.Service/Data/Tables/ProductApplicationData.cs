using System;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// Application data that a product reported on a machine.
    /// </summary>
    public class ProductApplicationData
    {
        public int MachineInformationId { get; set; }

        public int ProductId { get; set; }

        public DateTime ReportDateTimeUtc { get; set; }

        public string AppData { get; set; }

        public bool IsSyncedWithServer { get; set; }

        public MachineInformation MachineInformation { get; set; }

        public Product Product { get; set; }
    }
}
