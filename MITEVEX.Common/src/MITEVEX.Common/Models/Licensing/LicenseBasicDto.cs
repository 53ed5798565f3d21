namespace MITEVEX.Common.Models.Licensing;

/// <summary>
/// A product license that can be updated by a third party
/// </summary>
public class LicenseBasicDto : ValueEquatable
{
	/// <summary>
	/// The global id for this license
	/// </summary>
	public required int GlobalId { get; set; }

	/// <summary>
	/// Product Id of the associated product id
	/// </summary>
	public required int ProductId { get; set; }

	/// <summary>
	/// The support representative id mapped to the level 1 support for this license
	/// </summary>
	public required int? PrimarySupportRepGlobalId { get; set; }

	/// <summary>
	/// The support representative id mapped to the level 2 support for this license
	/// </summary>
	public required int? SecondarySupportRepGlobalId { get; set; }

	/// <summary>
	/// Time of expiration of the support plan c/u
	/// </summary>
	public required DateTime? SupportPlanExpiration { get; set; }

	/// <summary>
	/// Time of expiration of the current support plan extension c/u
	/// </summary>
	public required DateTime? ExtensionExpiration { get; set; }

	/// <summary>
	/// This sequence is everything ValueEquatable gets from this type, in this order; a new
	/// property is left out of it unless it is added here.
	/// </summary>
	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return GlobalId;
		yield return ProductId;
		// The ! only quiets the compiler; a null id or date is still yielded as null.
		yield return PrimarySupportRepGlobalId!;
		yield return SecondarySupportRepGlobalId!;
		yield return SupportPlanExpiration!;
		yield return ExtensionExpiration!;
	}
}
