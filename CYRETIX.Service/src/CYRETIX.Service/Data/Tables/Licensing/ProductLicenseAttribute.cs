using System;

namespace CYRETIX.Service.Data.Tables.Licensing
{
    /// <summary>
    /// The value of an attribute in a product license.
    /// </summary>
    public class ProductLicenseAttribute
    {
        public Guid EntityId { get; set; }

        public int ProductId { get; set; }

        public int AttributeId { get; set; }

        public int Value { get; set; }

        public ProductLicense ProductLicense { get; set; }

        public Attribute Attribute { get; set; }
    }
}
