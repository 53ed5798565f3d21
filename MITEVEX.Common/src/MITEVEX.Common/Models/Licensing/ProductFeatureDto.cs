/*
 * Carries one licensed product feature with an optional start date, renewal date and third-party
 * id; GetPropertyValues hands all five properties to the ValueEquatable base.
 */
namespace MITEVEX.Common.Models.Licensing;

public class ProductFeatureDto : ValueEquatable
{
	public required int Id { get; init; }

	public required string Name { get; init; }

	public required DateTime? StartDate { get; init; }

	public required Guid? ThirdPartyId { get; init; }

	public required DateTime? RenewalDate { get; init; }

	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return Id;
		yield return Name;
		yield return StartDate!;
		yield return ThirdPartyId!;
		yield return RenewalDate!;
	}
}
