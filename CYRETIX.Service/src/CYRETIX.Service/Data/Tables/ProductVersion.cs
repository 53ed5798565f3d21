using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    public class ProductVersion
    {        
        /// <summary>
        /// Key identification of the record.
        /// </summary>
        [Key]
        [Required]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        /// <summary>
        /// Normalized string-value of the installed version of the product. This value _SHOULD_ follow  
        /// the semantic versioning format. (https://semver.org/). i.e. 1.0.0.0, 7.8.0-beta, 5.2.0-alpha+001, 8.7.5+build7555
        /// </summary>
        public string? InstalledVersionString { get; set; }

        /// <summary>
        /// Installed version of the product. When set, it will also update the InstalledVersionString.
        /// </summary>
        [NotMapped]
        public Version? InstalledVersion
        {
            get => InstalledVersionString is null 
                ? null 
                : new Version(InstalledVersionString.Split('-', '+')[0]); // without a pre-release or build suffix
            set => InstalledVersionString = value?.ToString();
        }

        /// <summary>
        /// Normalized string-value of the last version installed on the product.
        /// </summary>
        public string? HistoryVersionString { get; set; }

        /// <summary>
        /// Historical installed version of the product. When set, it will also update the HistoryVersionString.
        /// </summary>
        [NotMapped]
        public Version? HistoryVersion
        {
            get => HistoryVersionString is null 
                ? null 
                : new Version(HistoryVersionString.Split('-', '+')[0]);
            set => HistoryVersionString = value?.ToString();
        }

        /// <summary>
        /// Relationship of this product version with the Product table.
        /// </summary>
        public Product? Product { get; set; }
    }
}
