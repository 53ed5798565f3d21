using MITEVEX.Common.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// Represents information about a machine and its relationship to other machines.
    /// </summary>
    /// <remarks>This class encapsulates details about a machine's identity, role, and synchronization status.</remarks>
    public class MachineInformation
    {
        #region Local CYRETIX data
        /// <summary>
        /// Key for this table. The Id of this machine.
        /// </summary>
        [Key]
        [Required]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int Id { get; set; }

        /// <summary>
        /// The Id of this CYRETIX installation. Every CYRETIX installation uses a different Id.
        /// </summary>
        [Required]
        public Guid MachineId { get; set; }

        /// <summary>
        /// The MachineId of the client's parent. Only used with clients.
        /// </summary>
        public Guid? CyretixParentMachineId { get; set; }

        /// <summary>
        /// The last time a synchronization was completed with the parent CYRETIX.
        /// </summary>
        public DateTime? LastSyncDateTimeUtc { get; set; }

        /// <summary>
        /// Indicates if this computer is a workstation (CYRETIX server), client or technician.
        /// </summary>
        public CyretixRole CyretixRole { get; set; }
        #endregion Local CYRETIX data

        #region Relevant Hardware information
        /// <summary>
        /// Name of the machine
        /// </summary>
        [Required]
        public string SystemName { get; set; }

        /// <summary>
        /// Name of the manufacturer of the operating system.
        /// </summary>
        [Required]
        public string OSManufacturer { get; set; }

        /// <summary>
        /// Name of the operating system.
        /// </summary>
        [Required]
        public string OSName { get; set; }

        /// <summary>
        /// Version of the operating system.
        /// </summary>
        [Required]
        public string OSVersion { get; set; }

        /// <summary>
        /// CPU architecture of the operating system.
        /// </summary>
        [Required]
        public string OSArchitecture { get; set; }

        /// <summary>
        /// Serial number of the operating system.
        /// </summary>
        [Required]
        public string OSSerialNumber { get; set; }

        /// <summary>
        /// Name of the computer manufacturer/model.
        /// </summary>
        [Required]
        public string SystemManufacturer { get; set; }

        /// <summary>
        /// CPU identifier.
        /// </summary>
        [Required]
        public string ProcessorId { get; set; }

        /// <summary>
        /// CPU name.
        /// </summary>
        [Required]
        public string ProcessorName { get; set; }

        /// <summary>
        /// Name of the manufacturer of the base board.
        /// </summary>
        [Required]
        public string BaseBoardManufacturer { get; set; }

        /// <summary>
        /// The board product.
        /// </summary>
        [Required]
        public string BaseBoardProduct { get; set; }

        /// <summary>
        /// Version of the base board.
        /// </summary>
        [Required]
        public string BaseBoardVersion { get; set; }

        /// <summary>
        /// Physical memory installed, in bytes.
        /// </summary>
        [Required]
        public ulong PhysicalMemoryBytes { get; set; }           
        #endregion Relevant Hardware information

        #region Appmanager properties
        /// <summary>
        /// Indicator of whether the hardware information was successfully sent to the server or not.
        /// </summary>
        [Required]
        public bool IsSyncedWithServer { get; set; }

        /// <summary>
        /// Indicator of whether the sync information time was successfully sent to the server or not.
        /// </summary>
        [Required]
        public bool IsSyncTimeSyncedWithServer { get; set; }
        #endregion Appmanager properties

        /// <summary>
        /// Starts as an empty collection so a newly built machine can take histories without a null
        /// check. On a loaded entity the collection stays empty unless the related rows were
        /// loaded, so empty does not by itself mean no rows exist. Virtual lets a proxy override it
        /// when proxies are enabled.
        /// </summary>
        public virtual ICollection<InstallationHistory> InstallationHistories { get; set; } = [];

        /// <summary>
        /// Follows the same rule as InstallationHistories and is never null on a new instance.
        /// Product holds a collection of the same type, so a ProductApplicationData row can be
        /// reached from both its machine and its product.
        /// </summary>
        public virtual ICollection<ProductApplicationData> ProductApplicationData { get; set; } = [];
    }
}
