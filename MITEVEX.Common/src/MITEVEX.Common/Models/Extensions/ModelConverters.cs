using MITEVEX.Common.Models.Licensing;

namespace MITEVEX.Common.Models.Extensions
{
	/// <summary>
	/// ToMin keeps only the product id and the two expirations, so different licenses of one
	/// product with equal dates give equal values. ToBasic needs Product,
	/// InstallPackageInformation, ReleaseChannel and their Name and Version set: the ! only
	/// silences nullable warnings, so a missing one throws NullReferenceException.
	/// </summary>
	public static class ModelConverters
	{
		/// <summary>
		/// Converts a licensing record to a min representation for license operations
		/// </summary>
		/// <param name="license">A licensing record</param>
		/// <returns>complete</returns>
		public static LicenseMinDto ToMin(this ProductLicenseDto license) =>
			new()
			{
				ProductId = license.ProductId,
				SupportPlanExpiration = license.SupportPlanExpiration,
				ExtensionExpiration = license.ExtensionExpiration
			};

		/// <summary>
		/// Converts a licensing record to a min representation for license operations
		/// </summary>
		/// <param name="basicLicense">A basic licensing record</param>
		/// <returns>complete</returns>
		public static LicenseMinDto ToMin(this LicenseBasicDto basicLicense) =>
			new()
			{
				ProductId = basicLicense.ProductId,
				SupportPlanExpiration = basicLicense.SupportPlanExpiration,
				ExtensionExpiration = basicLicense.ExtensionExpiration
			};

		/// <summary>
		/// Converts an <see cref="EntityDto"/> to <see cref="EntityMinDto"/>
		/// </summary>
		/// <param name="entity">An entity with min and general information</param>
		/// <returns>complete</returns>
		public static EntityMinDto ToMin(this EntityDto entity) =>
			new()
			{
				GlobalId = entity.GlobalId,
				Alias = entity.Alias
			};

		/// <summary>
		/// Converts a release basic information
		/// </summary>
		/// <param name="release">the release object</param>
		/// <returns>complete</returns>
		public static ReleaseBasicDto ToBasic(this ProductVersionReleaseDto release) =>
			new()
			{
				ProductName = release.Product!.Name!,
				Version = release.InstallPackageInformation!.Version!,
				ReleaseChannelName = release.ReleaseChannel!.Name!,
				ReleasedUtc = release.ReleaseDateTimeUtc,
			};
	}
}
