namespace MITEVEX.Common.Models;

/// <summary>
/// A product and the order of release channel product priority
/// </summary>
public class ProductReleaseChannelDto : ValueEquatable
{
	public ProductReleaseChannelDto() { }

	/// <summary>
	/// The constructor takes no nulls in its signature. The parameterless one leaves Product and
	/// ReleaseChannel null and ReleasePriority 0.
	/// </summary>
	public ProductReleaseChannelDto(ProductDto product, ReleaseChannelDto releaseChannel, int releasePriority)
	{
		Product = product;
		ReleaseChannel = releaseChannel;
		ReleasePriority = releasePriority;
	}

	/// <summary>
	/// The product for the association
	/// </summary>
	public ProductDto? Product { get; set; }

	/// <summary>
	/// The release channel name
	/// </summary>
	public ReleaseChannelDto? ReleaseChannel { get; set; }

	/// <summary>
	/// The order of release channel association
	/// </summary>
	public int ReleasePriority { get; set; }

	/// <summary>
	/// Product and ReleaseChannel are yielded as whole objects, so their own nested values also
	/// take part.
	/// </summary>
	protected override IEnumerable<object> GetPropertyValues()
	{
		yield return Product!;
		yield return ReleaseChannel!;
		yield return ReleasePriority!;
	}
}
