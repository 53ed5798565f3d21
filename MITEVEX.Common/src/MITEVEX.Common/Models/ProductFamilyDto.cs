/*
 * Identifies a product family by id, name and description; GetPropertyValues passes all three to
 * the ValueEquatable base.
 */
namespace MITEVEX.Common.Models;

public class ProductFamilyDto : ValueEquatable
{
	/// <summary>
	/// Leaves Name and Description null and ProductFamilyId zero.
	/// </summary>
	public ProductFamilyDto() { }

	public ProductFamilyDto(int productFamilyId, string name, string description)
	{
		ProductFamilyId = productFamilyId;
		Name = name;
		Description = description;
	}

	public int ProductFamilyId { get; set; }

	public string? Name { get; set; }

	public string? Description { get; set; }

	protected override IEnumerable<object> GetPropertyValues()
	{
		yield return ProductFamilyId;
		yield return Name!;
		yield return Description!;
	}
}
