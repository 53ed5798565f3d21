namespace MITEVEX.Common.Enums;

/// <summary>Status of a product or machine (stored as a byte; shares its numbers with <see cref="ProductStatus"/>).</summary>
public enum Status : byte
{
    Inactive = 0,
    Active = 1,
    Generalavailability = 2,
    Retired = 3,
    Deprecated = 4,
}
