/*
 * Describes one product license as held for an entity: its support plan, support contact, install
 * origin, software version, attributes, features and the time the data was collected. Every
 * property except ExtensionExpiration is required and init-only. GetPropertyValues passes all
 * seventeen properties to the ValueEquatable base in declaration order. ModelConverters.ToMin
 * copies only ProductId and the two expirations from it.
 */
using System.Diagnostics.CodeAnalysis;

namespace MITEVEX.Common.Models.Licensing;

[SuppressMessage("Usage", "CA2225:Operator overloads have named alternates", Justification = "Semi-Immutable, comparison is done in full")]
public class ProductLicenseDto : ValueEquatable
{
	public required Guid EntityId { get; init; }
	public required string EntityName { get; init; }
	public required int ProductId { get; init; }
	public required string ProductName { get; init; }
	public required int? SupportPlanId { get; init; }
	public required string? SupportPlanName { get; init; }
	public required DateTime? SupportPlanExpiration { get; init; }
	/// <summary>
	/// This is the only optional, mutable member, so an extension expiration can be filled in after
	/// construction, and it stays null if never set.
	/// </summary>
	public DateTime? ExtensionExpiration { get; set; }
	public required Guid? PrimarySupportPersonId { get; init; }
	public required string? PrimarySupportPersonName { get; init; }

	/// <summary>
	/// Initial install date for client
	/// </summary>
	public required DateTime? InitialInstallDate { get; init; }

	/// <summary>
	/// The entity which installed this client
	/// </summary>
	public required Guid? InstalledByEntityId { get; init; }

	/// <summary>
	/// The name of the entity at the time of collection
	/// </summary>
	public required string? InstalledByEntityName { get; init; }
	public required Version SoftwareVersion { get; init; }
	public required IEnumerable<ProductLicenseAttributeDto> Attributes { get; init; }
	public required IEnumerable<ProductFeatureDto> Features { get; init; }

	/// <summary>
	/// the time that the data was collected c/u
	/// </summary>
	public required DateTime RefreshDateTimeUtc { get; init; }

	/// <summary>
	/// The null-forgiving marks only silence warnings, so null values are still yielded. Attributes
	/// and Features are yielded as whole sequence objects, not element by element.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return EntityId;
		yield return EntityName;
		yield return ProductId;
		yield return ProductName;
		yield return SupportPlanId!;
		yield return SupportPlanName!;
		yield return SupportPlanExpiration!;
		yield return ExtensionExpiration!;
		yield return PrimarySupportPersonId!;
		yield return PrimarySupportPersonName!;
		yield return InitialInstallDate!;
		yield return InstalledByEntityId!;
		yield return InstalledByEntityName!;
		yield return SoftwareVersion;
		yield return Attributes;
		yield return Features;
		yield return RefreshDateTimeUtc;
	}
}
