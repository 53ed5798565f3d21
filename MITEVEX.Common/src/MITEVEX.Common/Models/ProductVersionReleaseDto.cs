using MITEVEX.Common.Models.Extensions;

namespace MITEVEX.Common.Models;

/// <summary>
/// A product version release to a channel
/// </summary>
public class ProductVersionReleaseDto : ValueEquatable
{
	/// <summary>
	/// Product, ReleaseChannel and InstallPackageInformation stay null here. ToBasic needs all
	/// three set.
	/// </summary>
	public ProductVersionReleaseDto() { }

	public ProductVersionReleaseDto(
		ProductDto product, 
		ReleaseChannelDto releaseChannel, 
		DateTime releaseDateTimeUtc,
		InstallPackageInformationDto installPackageInformation,
		string? description = null)
	{
		Product = product;
		ReleaseChannel = releaseChannel;
		ReleaseDateTimeUtc = releaseDateTimeUtc;
		InstallPackageInformation = installPackageInformation;
		// A null description is stored as "" to match the property initializer. The setter can
		// still assign null later.
		Description = description ?? "";
	}

	/// <summary>
	/// The product for the release
	/// </summary>
	public ProductDto? Product { get; set; }

	/// <summary>
	/// The release channel name for the release
	/// </summary>
	public ReleaseChannelDto? ReleaseChannel { get; set; }

	/// <summary>
	/// The default UTC <see cref="DateTime"/> for new installers in this release.
	/// </summary>
	public DateTime ReleaseDateTimeUtc { get; set; }

	/// <summary>
	/// The installation package information
	/// </summary>
	public InstallPackageInformationDto? InstallPackageInformation { get; set; }

	/// <summary>
	/// Specific instructions and information about this release
	/// </summary>
	public string? Description { get; set; } = string.Empty;

	/// <summary>
	/// Product, ReleaseChannel and InstallPackageInformation are yielded as whole objects and may
	/// be null.
	/// </summary>
	protected override IEnumerable<object?>? GetPropertyValues()
	{
		yield return Product;
		yield return ReleaseChannel;
		yield return ReleaseDateTimeUtc;
		yield return InstallPackageInformation;
		yield return Description!;
	}
}
