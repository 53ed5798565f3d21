using MITEVEX.Common.Models.Licensing;

namespace MITEVEX.Common.Models;

/// <summary>
/// A product version that can be released
/// </summary>
public class ProductVersionDto : ValueEquatable
{
	public ProductVersionDto() { }

	public ProductVersionDto(
		ProductDto product, 
		InstallPackageInformationDto? installPackage = null,
		DateTime? releaseDateTimeUtc = null,
		IEnumerable<ProductLicenseDto>? productLicenses = null,
		LicenseValidationMapDto? licenseValidationMap = null,
		IEnumerable<ProductVersionManagementDto>? managementRules = null,
		IEnumerable<ProductLicenseExtensionDto>? licenseExtensions = null)
	{
		Product = product;
		InstallPackage = installPackage;
		ReleaseDateTimeUtc = releaseDateTimeUtc;
		if (productLicenses != null)
			ProductLicenses = productLicenses;
		LicenseValidationMap = licenseValidationMap;
		if (managementRules != null)
			ManagementRules = managementRules;
		if (licenseExtensions != null)
			LicenseExtensions = licenseExtensions;
	}

	public ProductDto? Product { get; set; }

	public InstallPackageInformationDto? InstallPackage { get; set; }

	/// <summary>
	/// For released versions, the default time for possible new installs or upgrades for all nodes and environments.
	/// </summary>
	public DateTime? ReleaseDateTimeUtc { get; set; }

	/// <summary>
	/// The licenses mapped to this product version
	/// </summary>
	public IEnumerable<ProductLicenseDto> ProductLicenses { get; set; } = [];

	/// <summary>
	/// The license validation based on licenses of different product id
	/// </summary>
	public LicenseValidationMapDto? LicenseValidationMap { get; set; }

	/// <summary>
	/// Management rules for a known managed client
	/// </summary>
	public IEnumerable<ProductVersionManagementDto> ManagementRules { get; set; } = [];

	/// <summary>
	/// License expiration extensions currently in effect for the known managed client
	/// </summary>
	public IEnumerable<ProductLicenseExtensionDto> LicenseExtensions { get; set; } = [];

	protected override IEnumerable<object>? GetPropertyValues()
	{
		yield return Product!;
		yield return InstallPackage!;
		yield return ReleaseDateTimeUtc!;
		yield return ProductLicenses;
		yield return LicenseValidationMap!;
		yield return ManagementRules;
		yield return LicenseExtensions;
	}
}
