using System;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    /// <summary>
    /// A feature granted by a product license.
    /// </summary>
    public class ProductFeature
    {
        public Guid EntityId { get; set; }

        public int ProductId { get; set; }

        public int FeatureId { get; set; }

        public DateTime? StartDate { get; set; }

        public Guid? ThirdPartyId { get; set; }

        public DateTime? RenewalDate { get; set; }

        public ProductLicense ProductLicense { get; set; }

        public Feature Feature { get; set; }
    }
}
