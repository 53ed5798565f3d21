using System.ComponentModel.DataAnnotations.Schema;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    /// <summary>
    /// Maps a product to the product (and feature) whose license it is validated with.
    /// </summary>
    public class LicenseValidationMap
    {
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ProductId { get; set; }

        public int LicenseProductId { get; set; }

        public int? LicenseFeatureId { get; set; }
    }
}
