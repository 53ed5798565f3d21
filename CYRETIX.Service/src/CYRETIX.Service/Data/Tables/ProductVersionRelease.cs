using System;
using System.ComponentModel.DataAnnotations;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// A released version of a product and its install package.
    /// </summary>
    public class ProductVersionRelease
    {
        [Key]
        public int Id { get; set; }

        public int ProductId { get; set; }

        public int InstallPackageInformationId { get; set; }

        public DateTime ReleaseDateTimeUtc { get; set; }

        public Product Product { get; set; }

        public InstallPackageInformation InstallPackageInformation { get; set; }
    }
}
