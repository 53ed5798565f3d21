/*
 * Carries a product id, a role string and a CyretixKey as one value. All three properties are
 * handed to the ValueEquatable base through GetPropertyValues.
 */
using MITEVEX.Common.Authentication;
using Destructurama.Attributed;

namespace MITEVEX.Common.Models
{
    public class AuthenticationInformationDto : ValueEquatable
    {
        public int ProductId { get; set; }
        public string CyretixAuthRole { get; set; }

        /// <summary>
        /// Destructurama's NotLogged attribute keeps the key out of the log output when this object
        /// is destructured into a log event.
        /// </summary>
        [NotLogged]
        public CyretixKey Key { get; set; }

        public AuthenticationInformationDto()
        {

        }

        public AuthenticationInformationDto(int productId, string cyretixAuthRole, CyretixKey key)
        {
            ProductId = productId;
            CyretixAuthRole = cyretixAuthRole;
            Key = key;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { ProductId, CyretixAuthRole, Key };
        }
    }
}
