/*
 * Describes an install package: its id, product, name, version, description, optional file path,
 * creation time and CRC-32 hash bytes. InstallRequestDto nests it, and its InstallPackage setter
 * copies PackageId, Product.ProductId and Version out of it.
 */
namespace MITEVEX.Common.Models
{
    public class InstallPackageInformationDto : ValueEquatable
    {
        public Guid PackageId { get; set; }
        public ProductDto Product { get; set; }
        public string Name { get; set; }
        public Version Version { get; set; }
        public string Description { get; set; }
        public string? FilePath { get; set; }
        public DateTime CreateDateTimeUtc { get; set; }
        public byte[] Crc32Hash { get; set; }

        public InstallPackageInformationDto()
        {

        }

        /// <summary>
        /// The parameter order puts description before version, unlike the property order, so
        /// positional callers must follow this list; crc32Hash is null when omitted.
        /// </summary>
        public InstallPackageInformationDto(Guid packageId, ProductDto product, string name, string description, Version version, string? filePath, DateTime createDateTimeUtc, byte[] crc32Hash = null)
        {
            PackageId = packageId;
            Product = product;
            Name = name;
            Description = description;
            Version = version;
            FilePath = filePath;
            CreateDateTimeUtc = createDateTimeUtc;
            Crc32Hash = crc32Hash;
        }

        protected override IEnumerable<object> GetPropertyValues()
        {
            return new object[] { PackageId, Product, Name, Version, FilePath, CreateDateTimeUtc, Crc32Hash };
        }
    }
}
