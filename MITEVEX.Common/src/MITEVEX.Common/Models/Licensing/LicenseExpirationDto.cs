using System.ComponentModel.DataAnnotations.Schema;

namespace MITEVEX.Common.Models.Licensing;

/// <summary>
/// Perpetual and Unlicensed differ only in SupportPlanExpiration. Null means no expiry, and
/// DateTime.MinValue keeps Unlicensed apart from Perpetual.
/// </summary>
public class LicenseExpirationDto : ValueEquatable
{
	/// <summary>
	/// Time of expiration of the support plan
	/// </summary>
	public required DateTime? SupportPlanExpiration { get; init; }

	/// <summary>
	/// Time of expiration of the current support plan extension
	/// </summary>
	public required DateTime? ExtensionExpiration { get; init; }

	protected override IEnumerable<object?>? GetPropertyValues()
	{
		// Null values are yielded as null; the ! has no runtime effect.
		yield return SupportPlanExpiration!;
		yield return ExtensionExpiration!;
	}

	/// <summary>
	/// Designates a license as not dependent on expiration
	/// </summary>
	[NotMapped]
	public static readonly LicenseExpirationDto Perpetual = new()
	{
		SupportPlanExpiration = null,
		ExtensionExpiration = null
	};

	/// <summary>
	/// Designates a license that is missing and may not be used
	/// </summary>
	[NotMapped]
	public static readonly LicenseExpirationDto Unlicensed = new()
	{
		SupportPlanExpiration = DateTime.MinValue,
		ExtensionExpiration = null
	};
}
