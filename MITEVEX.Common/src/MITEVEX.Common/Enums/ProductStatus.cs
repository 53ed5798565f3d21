namespace MITEVEX.Common.Enums;

/// <summary>The product view of <see cref="Status"/> (same column, same numbers).</summary>
public enum ProductStatus : byte
{
    Inactive = Status.Inactive,
    Active = Status.Active,
    Generalavailability = Status.Generalavailability,
    Retired = Status.Retired,
    Deprecated = Status.Deprecated,
}
