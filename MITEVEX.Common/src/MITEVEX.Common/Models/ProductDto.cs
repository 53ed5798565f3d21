/*
 * Describes a product with its family, display text, status and manageability, plus two local
 * version fields that neither constructor sets. GetPropertyValues hands all nine properties to the
 * ValueEquatable base.
 */
using MITEVEX.Common.Enums;

namespace MITEVEX.Common.Models;

public class ProductDto : ValueEquatable
{
	/// <summary>
	/// Leaves every property at its default, so Status holds the enum's default value rather than
	/// Status.Active.
	/// </summary>
	public ProductDto() { }

	public ProductDto(
		int productId,
		ProductFamilyDto productFamily,
		string name,
		string description,
		string productInfoUrl,
		Status status = Status.Active,
		bool isManageable = false)
	{
		ProductId = productId;
		ProductFamily = productFamily;
		Name = name;
		Description = description;
		ProductInfoUrl = productInfoUrl;
		Status = status;
		IsManageable = isManageable;
	}

	public int ProductId { get; set; }

	public ProductFamilyDto? ProductFamily { get; set; }

	public string? Name { get; set; }

	public string? Description { get; set; }

	public string? ProductInfoUrl { get; set; }

	public Status Status { get; set; }

	public bool IsManageable { get; set; }

	/// <summary>
	/// This can only be set through its setter, and it stays null until assigned.
	/// </summary>
	public System.Version? LocalInstalledVersion { get; set; }

	public System.Version? LocalHistoryVersion { get; set; }

	protected override IEnumerable<object> GetPropertyValues()
	{
		yield return ProductId;
		yield return ProductFamily!;
		yield return Name!;
		yield return Description!;
		yield return ProductInfoUrl!;
		yield return Status!;
		yield return IsManageable;
		yield return LocalInstalledVersion!;
		yield return LocalHistoryVersion!;
	}
}
