using System;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    /// <summary>
    /// An extension of the license expiration of a product.
    /// </summary>
    public class ProductLicenseExtension
    {
        public int ProductId { get; set; }

        public DateTime CreateDateTimeUtc { get; set; }

        public DateTime? LicenseExpirationStartDateTimeUtc { get; set; }

        public DateTime? LicenseExpirationEndDateTimeUtc { get; set; }

        public TimeSpan SupportPlanExtensionTimeSpan { get; set; }
    }
}
