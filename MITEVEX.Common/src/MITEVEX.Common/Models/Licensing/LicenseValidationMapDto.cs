namespace MITEVEX.Common.Models.Licensing;

/// <summary>
/// Dependencies for licensing of a given product, including supporting product
/// </summary>
public class LicenseValidationMapDto : ValueEquatable
{
	/// <summary>
	/// The product of this validation record
	/// </summary>
	public required int ProductId { get; init; }

	/// <summary>
	/// The associated license product Id that serves as validation
	/// </summary>
	public required int LicenseProductId { get; init; }

	/// <summary>
	/// A required feature from the license product when present
	/// </summary>
	public required int? LicenseFeatureId { get; init; }

	/// <summary>
	/// A null LicenseFeatureId means no feature is required. It is yielded as null, so it stays
	/// distinct from any real feature id.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return ProductId;
		yield return LicenseProductId;
		yield return LicenseFeatureId!;
	}
}
