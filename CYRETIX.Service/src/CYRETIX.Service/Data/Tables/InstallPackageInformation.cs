using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// An install package of a product version, and where it is cached locally.
    /// </summary>
    public class InstallPackageInformation
    {
        [Key]
        public int Id { get; set; }

        public Guid PackageId { get; set; }

        public int ProductId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public Version Version { get; set; }

        /// <summary>
        /// The path of the downloaded package. Null when the package is not stored locally.
        /// </summary>
        public string? FilePath { get; set; }

        public DateTime CreateDateTimeUtc { get; set; }

        public byte[] Crc32Hash { get; set; }

        public Product Product { get; set; }

        public ProductVersionRelease? Release { get; set; }

        public virtual ICollection<InstallationHistory> InstallationHistories { get; set; } = [];
    }
}
