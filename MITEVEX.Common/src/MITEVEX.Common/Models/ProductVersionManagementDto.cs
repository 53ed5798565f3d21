using MITEVEX.Common.Models.Extensions;

namespace MITEVEX.Common.Models;

/// <summary>
/// The management rule for a product version.
/// </summary>
public class ProductVersionManagementDto : ValueEquatable
{
	/// <summary>
	/// The global Id of a client with this configuration
	/// </summary>
	public required int ClientGlobalId { get; init; }

	/// <summary>
	/// The product Id of a client with this configuration
	/// </summary>
	public required int ProductId { get; init; }

	/// <summary>
	/// The product version to be managed
	/// </summary>
	public required Version Version { get; init; }

	/// <summary>
	/// All three required properties are yielded, in declaration order.
	/// </summary>
	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return ClientGlobalId;
		yield return ProductId;
		yield return Version;
	}
}
