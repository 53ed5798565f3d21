namespace MITEVEX.Common.Models.Licensing;

/// <summary>
/// The minimum information for license dependent operations
/// </summary>
public class LicenseMinDto : ValueEquatable
{
	/// <summary>
	/// Product Id of the associated product id
	/// </summary>
	public required int ProductId { get; set; }

	/// <summary>
	/// Time of expiration of the support plan c/u
	/// </summary>
	public required DateTime? SupportPlanExpiration { get; set; }

	/// <summary>
	/// Time of expiration of the current support plan extension c/u
	/// </summary>
	public required DateTime? ExtensionExpiration { get; set; }

	/// <summary>
	/// There is no license or entity id here, so two licenses of one product with the same dates
	/// yield the same values.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return ProductId;
		yield return SupportPlanExpiration!;
		yield return ExtensionExpiration!;
	}
}
