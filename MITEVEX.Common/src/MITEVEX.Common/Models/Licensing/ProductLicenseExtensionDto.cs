namespace MITEVEX.Common.Models.Licensing;

/// <summary>
/// A period of expiration of support related functionality for a given product.
/// </summary>
public class ProductLicenseExtensionDto : ValueEquatable
{
	/// <summary>
	/// The attached product.
	/// </summary>
	public required int ProductId { get; init; }

	/// <summary>
	/// The time the license extension was created.
	/// </summary>
	public required DateTime CreateDateTimeUtc { get; init; }

	/// <summary>
	/// The start of the expiration extension.
	/// </summary>
	public required DateTime? LicenseExpirationStartDateTimeUtc { get; init; }

	/// <summary>
	/// The end of the expiration extension
	/// </summary>
	public required DateTime? LicenseExpirationEndDateTimeUtc { get; init; }

	/// <summary>
	/// The timespan of total extension
	/// </summary>
	public required TimeSpan SupportPlanExtensionTimeSpan { get; init; }

	/// <summary>
	/// Start and end may be null. SupportPlanExtensionTimeSpan is stored on its own and is not
	/// worked out from start and end, so nothing here keeps them consistent.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return ProductId;
		yield return CreateDateTimeUtc;
		yield return LicenseExpirationStartDateTimeUtc!;
		yield return LicenseExpirationEndDateTimeUtc!;
		yield return SupportPlanExtensionTimeSpan;
	}
}
