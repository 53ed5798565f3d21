using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    public class ProductLicense
    {        
        /// <summary>
        /// Global Identifier of the Entity.
        /// </summary>
        [Key]
        [Required]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid EntityId { get; set; }

        /// <summary>
        /// Product identification number.
        /// </summary>
        [Key]
        [Required]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ProductId { get; set; }

        /// <summary>
        /// Full-text name of the Entity.
        /// </summary>
        [Required]
        public string EntityName { get; set; }

        /// <summary>
        /// Name of the product license
        /// </summary>
        [Required]
        public string ProductName { get; set; }

        /// <summary>
        /// Support plan identification number.
        /// </summary>
        public int? SupportPlanId { get; set; }

        /// <summary>
        /// Full-text name of the support plan.
        /// </summary>
        public string? SupportPlanName { get; set; }

        /// <summary>
        /// Expiration date of the support plan. If this is empty, it is valid forever.
        /// </summary>
        public DateTime? SupportPlanExpiration { get; set; }

        /// <summary>
        /// Support extension expiration date of the product
        /// </summary>
        public DateTime? ExtensionExpiration { get; set; }

        /// <summary>
        /// Identifier of the main support person assigned to this entity.
        /// </summary>
        public Guid? PrimarySupportPersonId { get; set; }

        /// <summary>
        /// Full-text name of the primary support person assigned to this entity.
        /// </summary>
        public string? PrimarySupportPersonName { get; set; }

        /// <summary>
        /// Date of the initial installation of the product.
        /// </summary>
        public DateTime? InitialInstallDate { get; set; }

        /// <summary>
        /// Identifier of the entity that installed the product.
        /// </summary>
        public Guid? InstalledByEntityId { get; set; }

        /// <summary>
        /// Full-text name of the entity that installed the product.
        /// </summary>
        public string? InstalledByEntityName { get; set; }
        
        /// <summary>
        /// String value of the product's version.
        /// </summary>
        public string? SoftwareVersionString { get; set; }

        /// <summary>
        /// Normalized version of the installed product.
        /// When set, it keeps the SoftwareVersionString up to date as well.
        /// </summary>
        [NotMapped]
        public Version? SoftwareVersion
        {
            get => SoftwareVersionString is null ? null : new Version(SoftwareVersionString);
            set => SoftwareVersionString = value?.ToString();
        }

        /// <summary>
        /// Timestamp of the last refresh operation with the licensing service.
        /// </summary>
        public DateTime RefreshDateTimeUtc { get; set; }

        public virtual ICollection<ProductLicenseAttribute> ProductLicenseAttributes { get; set; } = [];

        public virtual ICollection<ProductFeature> ProductFeatures { get; set; } = [];
    }
}
