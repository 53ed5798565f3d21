/*
 * Holds a named integer license attribute; GetPropertyValues hands Id, Name and Value to the
 * ValueEquatable base.
 */
namespace MITEVEX.Common.Models.Licensing;

public class ProductLicenseAttributeDto : ValueEquatable
{
	public required int Id { get; init; }

	public required string Name { get; init; }

	public required int Value { get; init; }

	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return Id;
		yield return Name;
		yield return Value;
	}
}
