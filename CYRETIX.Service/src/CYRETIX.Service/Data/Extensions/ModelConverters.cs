/*
 * Maps database table entities to DTOs through one converter per entity and a matching sequence
 * overload that projects with Select. Nested entities are converted by calling their own
 * single-item converter. For example, an install package pulls in its product, and that product
 * pulls in its family. Every navigation read this way must be loaded and non-null, or the
 * conversion throws. The only null-tolerant reads are the package in installation history and the
 * version on a product, which use null-conditional access. The sequence overloads are deferred, so
 * nothing converts until the result is enumerated, and each enumeration converts again.
 */
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Service.Data.Tables;
using CYRETIX.Service.Data.Tables.Licensing;

namespace CYRETIX.Service.Data.Extensions;

/// <summary>
/// Extensions methods for converting from one model type to another.
/// </summary>
public static class ModelConverters
{
    /// <summary>
    /// Empty or null baseboard strings become null, so an empty BaseBoardVersion "" reaches the DTO
    /// as absent rather than as an empty string. All other string fields are copied as stored.
    /// </summary>
    public static MachineInformationDto ToDto(this MachineInformation dbo) =>
            new(
                    dbo.MachineId,
                    dbo.CyretixRole,
                    dbo.CyretixParentMachineId,
                    dbo.LastSyncDateTimeUtc,
                    new HardwareInformationDto(
                            dbo.SystemName,
                            dbo.OSManufacturer,
                            dbo.OSName,
                            dbo.OSVersion,
                            dbo.OSArchitecture,
                            dbo.OSSerialNumber,
                            dbo.SystemManufacturer,
                            dbo.ProcessorId,
                            dbo.ProcessorName,
                            string.IsNullOrEmpty(dbo.BaseBoardManufacturer) ? null : dbo.BaseBoardManufacturer,
                            string.IsNullOrEmpty(dbo.BaseBoardProduct) ? null : dbo.BaseBoardProduct,
                            string.IsNullOrEmpty(dbo.BaseBoardVersion) ? null : dbo.BaseBoardVersion,
                            (long)dbo.PhysicalMemoryBytes
                    )
            );

    /// <summary>
    /// Returns a deferred projection: nothing converts until enumeration, and each enumeration
    /// re-runs the conversion.
    /// </summary>
    public static IEnumerable<MachineInformationDto> ToDto(this IEnumerable<MachineInformation> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Sends only the machine id and last sync time, without converting any hardware fields.
    /// </summary>
    public static MachineSyncTimeDto ToSyncTimeDto(this MachineInformation dbo) =>
            new(
                    dbo.MachineId,
                    dbo.LastSyncDateTimeUtc
            );

    public static IEnumerable<MachineSyncTimeDto> ToSyncTimeDto(this IEnumerable<MachineInformation> dbos) => dbos.Select(dbo => dbo.ToSyncTimeDto());

    /// <summary>
    /// The status is cast between two enum types by its underlying number, so both enums must keep
    /// matching values. A product with no ProductVersion row gets null for both local version
    /// fields, while a missing ProductFamily throws.
    /// </summary>
    public static ProductDto ToDto(this Product dbo) =>
            new(
                    dbo.Id,
                    dbo.ProductFamily.ToDto(),
                    dbo.Name,
                    dbo.Description,
                    dbo.ProductInfoUrl,
                    (MITEVEX.Common.Enums.Status)dbo.Status,
                    dbo.IsManageable
            )
            { LocalInstalledVersion = dbo.ProductVersion?.InstalledVersion, LocalHistoryVersion = dbo.ProductVersion?.HistoryVersion };

    public static IEnumerable<ProductDto> ToDto(this IEnumerable<Product> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Copies id, name and description with no nested conversion.
    /// </summary>
    public static ProductFamilyDto ToDto(this ProductFamily dbo) =>
            new(
                    dbo.Id,
                    dbo.Name,
                    dbo.Description
            );

    /// <summary>
    /// Requires Product and, through ProductDto, its ProductFamily to be loaded.
    /// </summary>
    public static InstallPackageInformationDto ToDto(this InstallPackageInformation dbo) =>
            new(
                    dbo.PackageId,
                    dbo.Product.ToDto(),
                    dbo.Name,
                    dbo.Description,
                    dbo.Version,
                    dbo.FilePath,
                    dbo.CreateDateTimeUtc,
                    dbo.Crc32Hash
            );

    public static IEnumerable<InstallPackageInformationDto> ToDto(this IEnumerable<InstallPackageInformation> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Machine and product are required, but the install package is optional and becomes null when
    /// absent.
    /// </summary>
    public static MachineProductInstallationHistoryDto ToDto(this InstallationHistory dbo) =>
            new(
                    dbo.MachineInformation.ToDto(),
                    dbo.Product.ToDto(),
                    dbo.InstallDateTimeUtc,
                    dbo.InstallPackageInformation?.ToDto(),
                    dbo.ReportDateTimeUtc,
                    dbo.Version
            );

    public static IEnumerable<MachineProductInstallationHistoryDto> ToDto(this IEnumerable<InstallationHistory> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Maps the entity's GlobalId to the DTO's first field.
    /// </summary>
    public static EntityDto ToDto(this RegisteredEntity dbo) =>
            new(
                    dbo.GlobalId,
                    dbo.HerdNumber,
                    dbo.Alias
            );

    public static IEnumerable<EntityDto> ToDto(this IEnumerable<RegisteredEntity> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// The package converter also converts the package's own Product, so the product is converted
    /// twice, once here and once inside the package DTO.
    /// </summary>
    public static ProductVersionDto ToDto(this ProductVersionRelease dbo) =>
            new(
                    dbo.Product.ToDto(),
                    dbo.InstallPackageInformation.ToDto(),
                    dbo.ReleaseDateTimeUtc
            );

    public static IEnumerable<ProductVersionDto> ToDto(this IEnumerable<ProductVersionRelease> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Flattens the machine and product to their ids, but both navigations must still be non-null
    /// to read those ids.
    /// </summary>
    public static ProductApplicationDataDto ToDto(this ProductApplicationData dbo) =>
            new(
                    dbo.MachineInformation.MachineId,
                    dbo.Product.Id,
                    dbo.ReportDateTimeUtc,
                    dbo.AppData
            );

    public static IEnumerable<ProductApplicationDataDto> ToDto(this IEnumerable<ProductApplicationData> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Attributes and Features receive the deferred Select results from the sequence overloads.
    /// Their DTOs are therefore built only when those properties are enumerated, and the source
    /// collections must still be loaded at that time.
    /// </summary>
    public static ProductLicenseDto ToDto(this ProductLicense dbo) =>
            new()
            {
                EntityId = dbo.EntityId,
                ProductId = dbo.ProductId,
                EntityName = dbo.EntityName,
                ProductName = dbo.ProductName,
                SupportPlanId = dbo.SupportPlanId,
                SupportPlanName = dbo.SupportPlanName,
                SupportPlanExpiration = dbo.SupportPlanExpiration,
                ExtensionExpiration = dbo.ExtensionExpiration,
                PrimarySupportPersonId = dbo.PrimarySupportPersonId,
                PrimarySupportPersonName = dbo.PrimarySupportPersonName,
                InitialInstallDate = dbo.InitialInstallDate,
                InstalledByEntityId = dbo.InstalledByEntityId,
                InstalledByEntityName = dbo.InstalledByEntityName,
                SoftwareVersion = dbo.SoftwareVersion,
                Attributes = dbo.ProductLicenseAttributes.ToDto(),
                Features = dbo.ProductFeatures.ToDto(),
                RefreshDateTimeUtc = dbo.RefreshDateTimeUtc
            };

    public static IEnumerable<ProductLicenseDto> ToDto(this IEnumerable<ProductLicense> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// The id comes from the foreign key column, but the name is read through the Attribute
    /// navigation, which must be loaded.
    /// </summary>
    public static ProductLicenseAttributeDto ToDto(this ProductLicenseAttribute dbo) =>
            new()
            {
                Id = dbo.AttributeId,
                Name = dbo.Attribute.Name,
                Value = dbo.Value
            };

    public static IEnumerable<ProductLicenseAttributeDto> ToDto(this IEnumerable<ProductLicenseAttribute> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// As with attributes, the name needs the Feature navigation loaded, while the id comes from
    /// FeatureId.
    /// </summary>
    public static ProductFeatureDto ToDto(this ProductFeature dbo) =>
            new()
            {
                Id = dbo.FeatureId,
                Name = dbo.Feature.Name,
                StartDate = dbo.StartDate,
                ThirdPartyId = dbo.ThirdPartyId,
                RenewalDate = dbo.RenewalDate
            };

    public static IEnumerable<ProductFeatureDto> ToDto(this IEnumerable<ProductFeature> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Copies the three ids only, with no navigation reads.
    /// </summary>
    public static LicenseValidationMapDto ToDto(this LicenseValidationMap dbo) =>
            new()
            {
                ProductId = dbo.ProductId,
                LicenseProductId = dbo.LicenseProductId,
                LicenseFeatureId = dbo.LicenseFeatureId,
            };

    public static IEnumerable<LicenseValidationMapDto> ToDto(this IEnumerable<LicenseValidationMap> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Copies the client id, product id and version as stored.
    /// </summary>
    public static ProductVersionManagementDto ToDto(this ProductVersionManagement dbo) =>
            new()
            {
                ClientGlobalId = dbo.ClientGlobalId,
                ProductId = dbo.ProductId,
                Version = dbo.Version,
            };

    public static IEnumerable<ProductVersionManagementDto> ToDto(this IEnumerable<ProductVersionManagement> dbos) => dbos.Select(dbo => dbo.ToDto());

    /// <summary>
    /// Copies the extension fields directly with no nested conversion.
    /// </summary>
    public static ProductLicenseExtensionDto ToDto(this ProductLicenseExtension dbo) =>
        new()
        {
            ProductId = dbo.ProductId,
            CreateDateTimeUtc = dbo.CreateDateTimeUtc,
            LicenseExpirationStartDateTimeUtc = dbo.LicenseExpirationStartDateTimeUtc,
            LicenseExpirationEndDateTimeUtc = dbo.LicenseExpirationEndDateTimeUtc,
            SupportPlanExtensionTimeSpan = dbo.SupportPlanExtensionTimeSpan
        };

    /// <summary>
    /// Unlike the other sequence overloads, this one enumerates the source into a list when called.
    /// A query source runs at once, and later changes to it are not seen. The per-item conversion
    /// is still deferred until the result is enumerated.
    /// </summary>
    public static IEnumerable<ProductLicenseExtensionDto> ToDto(this IEnumerable<ProductLicenseExtension> dbos) => dbos.ToList().Select(dbo => dbo.ToDto());
}
