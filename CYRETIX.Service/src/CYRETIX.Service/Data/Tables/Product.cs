using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables
{
    /// <summary>
    /// Id is not generated by the database, so the caller must set it before insert, and two
    /// products given the same Id collide on the key. This differs from MachineInformation, whose
    /// Id is an identity column.
    /// </summary>
    public class Product
    {
        /// <summary>
        /// Key identification of the record
        /// </summary>
        [Key]
        [Required]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Id { get; set; }

        /// <summary>
        /// Key of the owning product family.
        /// </summary>
        [Required]
        public int ProductFamilyId { get; set; }

        /// <summary>
        /// The name of the Product.
        /// </summary>
        [Required]
        public string Name { get; set; }

        /// <summary>
        /// The description of the Product.
        /// </summary>
        [Required]
        public string Description { get; set; }

        /// <summary>
        /// Indicates the URL where additional product information can be found.
        /// </summary>
        [Required]
        public string ProductInfoUrl { get; set; }

        /// <summary>
        /// The status for the product.
        /// </summary>
        [Required]
        public byte Status { get; set; }

        /// <summary>
        /// Required adds no check on a bool, because false is a valid value and always passes
        /// validation.
        /// </summary>
        [Required]
        public bool IsManageable { get; set; }


        /// <summary>
        /// Relationship of this product with the Product Family table.
        /// </summary>
        [Required]
        public ProductFamily ProductFamily { get; set; }

        /// <summary>
        /// Relationship of this product with the product versions.
        /// </summary>
        public ProductVersion? ProductVersion { get; set; }

        /// <summary>
        /// Relationship of this product with the Install Packages table.
        /// </summary>
        public virtual ICollection<InstallPackageInformation> InstallPackages { get; set; } = [];
        
        public virtual ICollection<ProductVersionRelease> Releases { get; set; } = [];

        public virtual ICollection<InstallationHistory> InstallationHistories { get; set; } = [];

        public virtual ICollection<ProductApplicationData> ProductApplicationData { get; set; } = [];
    }
}
