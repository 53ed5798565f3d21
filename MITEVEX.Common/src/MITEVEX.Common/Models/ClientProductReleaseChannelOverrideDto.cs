/*
 * Pairs a product and a client global id with a release channel chosen for that client and
 * product. ProductDto and ReleaseChannelDto are nested objects, and all three values go to the
 * ValueEquatable base in constructor order.
 */
namespace MITEVEX.Common.Models
{
    public class ClientProductReleaseChannelOverrideDto : ValueEquatable
    {
        public ProductDto Product { get; set; }
        public int ClientGlobalId { get; set; }
        public ReleaseChannelDto ReleaseChannel { get; set; }

        public ClientProductReleaseChannelOverrideDto()
        {

        }

        public ClientProductReleaseChannelOverrideDto(ProductDto product, int clientGlobalId, ReleaseChannelDto releaseChannel)
        {
            Product = product;
            ClientGlobalId = clientGlobalId;
            ReleaseChannel = releaseChannel;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return [Product, ClientGlobalId, ReleaseChannel];
        }
    }
}
