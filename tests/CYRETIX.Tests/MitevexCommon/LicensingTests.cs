using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models.Licensing;
using Xunit;

namespace CYRETIX.Tests.MitevexCommon;

public class LicensingTests
{
    private static readonly LicenseValidationMapDto _map = new() { ProductId = 5, LicenseProductId = 50, LicenseFeatureId = null };

    private static ProductLicenseDto License(int productId, DateTime? supportPlanExpiration) => new()
    {
        EntityId = Guid.NewGuid(), EntityName = "Farm", ProductId = productId, ProductName = "Licence", SupportPlanId = 1, SupportPlanName = "Plan",
        SupportPlanExpiration = supportPlanExpiration, PrimarySupportPersonId = null, PrimarySupportPersonName = null, InitialInstallDate = null,
        InstalledByEntityId = null, InstalledByEntityName = null, SoftwareVersion = new Version(1, 0), Attributes = [], Features = [],
        RefreshDateTimeUtc = DateTime.UtcNow,
    };

    private static ProductLicenseExtensionDto Extension(int productId, DateTime? end, TimeSpan span) => new()
    {
        ProductId = productId, CreateDateTimeUtc = DateTime.UtcNow, LicenseExpirationStartDateTimeUtc = null,
        LicenseExpirationEndDateTimeUtc = end, SupportPlanExtensionTimeSpan = span,
    };

    [Fact]
    public void AMapWithoutALicenceOfItsLicenceProductIsUnlicensed()
    {
        var expiration = _map.GetLicenseExpiration([License(51, DateTime.UtcNow.AddYears(1))], []);

        Assert.Equal(LicenseExpirationDto.Unlicensed, expiration);
        Assert.False(_map.IsLicensed([License(51, DateTime.UtcNow.AddYears(1))], []));
    }

    [Fact]
    public void AnExtensionLengthensAnExpiredLicence()
    {
        var planEnd = DateTime.UtcNow.AddDays(-10);
        var licenses = new[] { License(50, planEnd) };
        var byEnd = Extension(50, DateTime.UtcNow.AddDays(30), TimeSpan.Zero);
        var bySpan = Extension(50, null, TimeSpan.FromDays(60));

        var expiration = _map.GetLicenseExpiration(licenses, [byEnd, bySpan, Extension(51, DateTime.MaxValue, TimeSpan.Zero)]);

        Assert.Equal(planEnd, expiration.SupportPlanExpiration);
        Assert.Equal(planEnd + TimeSpan.FromDays(60), expiration.ExtensionExpiration);
        Assert.False(_map.IsLicensed(licenses, []));
        Assert.True(_map.IsLicensed(licenses, [byEnd]));
        Assert.Empty(_map.GetRelevantLicenses(licenses));
    }
}
