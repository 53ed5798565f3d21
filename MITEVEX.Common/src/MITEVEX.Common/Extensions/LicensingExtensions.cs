using MITEVEX.Common.Models.Licensing;

namespace MITEVEX.Common.Extensions;

public static class LicensingExtensions
{
    /// <summary>
    /// The latest end of the extensions of the licence's product (an extension without an end lengthens the support plan
    /// by its time span), or the licence's own <see cref="ProductLicenseDto.ExtensionExpiration"/> if that is later.
    /// </summary>
    public static DateTime? GetLicenseExtensionTime(this ProductLicenseDto license, IEnumerable<ProductLicenseExtensionDto>? extensions) =>
        (extensions ?? [])
            .Where(e => e.ProductId == license.ProductId)
            .Select(e => e.LicenseExpirationEndDateTimeUtc ?? license.SupportPlanExpiration + e.SupportPlanExtensionTimeSpan)
            .Append(license.ExtensionExpiration)
            .Max();

    /// <summary>The licences of the map's licence product (with its feature, if the map names one) that have not expired.</summary>
    public static IEnumerable<ProductLicenseDto> GetRelevantLicenses(this LicenseValidationMapDto map, IEnumerable<ProductLicenseDto> licenses) =>
        licenses.Where(l => map.Matches(l) && !IsExpired(l.SupportPlanExpiration, l.ExtensionExpiration));

    /// <summary>No map: perpetual; no licence of the map: unlicensed; else the licence that runs longest, extensions counted.</summary>
    public static LicenseExpirationDto GetLicenseExpiration(this LicenseValidationMapDto? map, IEnumerable<ProductLicenseDto> licenses, IEnumerable<ProductLicenseExtensionDto> extensions)
    {
        if (map is null)
            return LicenseExpirationDto.Perpetual;

        var expirations = licenses.Where(map.Matches)
            .Select(l => new LicenseExpirationDto { SupportPlanExpiration = l.SupportPlanExpiration, ExtensionExpiration = l.GetLicenseExtensionTime(extensions) })
            .ToList();

        if (expirations.Count == 0)
            return LicenseExpirationDto.Unlicensed;

        return expirations.FirstOrDefault(e => e.SupportPlanExpiration is null)
               ?? expirations.MaxBy(e => e.ExtensionExpiration > e.SupportPlanExpiration ? e.ExtensionExpiration : e.SupportPlanExpiration)!;
    }

    public static bool IsLicensed(this LicenseValidationMapDto map, IEnumerable<ProductLicenseDto> licenses, IEnumerable<ProductLicenseExtensionDto> extensions)
    {
        var expiration = map.GetLicenseExpiration(licenses, extensions);
        return !IsExpired(expiration.SupportPlanExpiration, expiration.ExtensionExpiration);
    }

    private static bool Matches(this LicenseValidationMapDto map, ProductLicenseDto license) =>
        license.ProductId == map.LicenseProductId && (map.LicenseFeatureId is null || license.Features.Any(f => f.Id == map.LicenseFeatureId));

    /// <summary>No support plan end means the licence does not expire.</summary>
    private static bool IsExpired(DateTime? supportPlanExpiration, DateTime? extensionExpiration) =>
        supportPlanExpiration is not null && (extensionExpiration > supportPlanExpiration ? extensionExpiration : supportPlanExpiration) <= DateTime.UtcNow;
}
