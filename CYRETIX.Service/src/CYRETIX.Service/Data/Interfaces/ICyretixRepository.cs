/*
 * Declares the data-access contract the service works against: connection and identity settings as
 * properties, plus operations grouped by registrations, entities, installs, machines, products,
 * licenses, install packages, versions and management rules. Each operation reports its outcome
 * through a MitevexStatusCode, either alone or as the second element of a tuple whose first
 * element is a nullable result, so callers should check the code before using that result. Several
 * groups pair a GetOutOfSync read with a Flag or Upsert write that takes the same records or their
 * ids.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;

namespace CYRETIX.Service.Data.Interfaces
{
    /// <summary>
    /// Only signatures are declared here, so the state behind the properties and what each status
    /// code means are decided by the implementing class.
    /// </summary>
    public interface ICyretixRepository
    {
        /// <summary>
        /// These six properties have public setters, so any holder of the repository can change
        /// them; the get-only members that follow can be read but not assigned through this
        /// interface.
        /// </summary>
        Guid? MachineId { get; set; }
        string? MitevexToken { get; set; }
        string? MachineSecret { get; set; }
        string? CyretixParentUrl { get; set; }
        string? CyretixParentToken { get; set; }
        ConnectionCodeDto? ConnectionCode { get; set; }
        /// <summary>
        /// LocalMachineInfo is nullable, so code reading it must handle a null value.
        /// </summary>
        MachineInformationDto? LocalMachineInfo { get; }
        bool IsInitialized { get; }
        bool IsRegistered { get; }
        bool IsParent { get; }
        bool HasParent { get; }
        bool IsRoot { get; }
        bool IsConfigured { get; }
        CyretixRole CyretixRole { get; }

        // REGISTRATIONS
        MitevexStatusCode UpsertRegistrationInformation(RegistrationInformationDto registrationInformationDto);

        // ENTITIES
        (IEnumerable<EntityDto>? entityDtos, MitevexStatusCode statusCode) GetEntities();
        (EntityDto? entityDto, MitevexStatusCode statusCode) GetEntity(int clientGlobalId);
        /// <summary>
        /// Entities are addressed by an int clientGlobalId, while machines below are addressed by
        /// Guid ids.
        /// </summary>
        MitevexStatusCode RemoveEntity(int clientGlobalId);

        // CONFIGURATION
        MitevexStatusCode ResetConfiguration();

        // INSTALLS
        MitevexStatusCode RecordNewInstallation(Guid packageId, DateTime installDateTimeUtc);
        (IEnumerable<MachineProductInstallationHistoryDto>? productInstallationHistoryDtos, MitevexStatusCode statusCode) GetOutOfSyncInstallationHistories();
        /// <summary>
        /// flagSyncedWithServer defaults to false, so a call that omits it passes false.
        /// </summary>
        MitevexStatusCode UpsertInstallationHistory(MachineProductInstallationHistoryDto installationHistoryDto, bool flagSyncedWithServer = false);

        // MACHINES
        (IEnumerable<MachineInformationDto>? machineInfoDtos, MitevexStatusCode statusCode) GetOutOfSyncMachineInformation();
        (MachineInformationDto? machineInfoDto, MitevexStatusCode statusCode) UpsertMachineInformation(MachineInformationDto machineInformationDto);
        /// <summary>
        /// Takes a sequence of Guid ids rather than DTOs, so a whole batch is flagged in one call;
        /// FlagMachineSyncTimesSyncedWithServer below uses the same shape.
        /// </summary>
        MitevexStatusCode FlagMachinesSyncedWithServer(IEnumerable<Guid> machineIds);
        MitevexStatusCode SetMachineSyncTime(MachineSyncTimeDto machineSyncTime);
        (IEnumerable<MachineSyncTimeDto>? machineSyncTimeDtos, MitevexStatusCode statusCode) GetOutOfSyncMachineSyncTimes();
        /// <summary>
        /// Takes a single Guid, whereas SetMachineSyncTime above takes a full MachineSyncTimeDto.
        /// </summary>
        MitevexStatusCode ReportMachineSynced(Guid machineId);
        MitevexStatusCode FlagMachineSyncTimesSyncedWithServer(IEnumerable<Guid> machineIds);

        // PRODUCTS
        (ProductFamilyDto? productFamilyDto, MitevexStatusCode statusCode) GetProductFamily(int productId);
        MitevexStatusCode UpsertProduct(ProductDto productDto);
        /// <summary>
        /// The version is a System.Version, the same type used by the version-based install package
        /// and product version lookups below.
        /// </summary>
        MitevexStatusCode SetProductLocalVersion(int productId, Version version);
        (ProductDto? productDto, MitevexStatusCode statusCode) GetProduct(int productId);
        (IEnumerable<ProductDto>? productDtos, MitevexStatusCode statusCode) GetAllProducts();
        /// <summary>
        /// Like ResetConfiguration, ResetProductLicenses and ResetInstallPackageInformation, this
        /// takes no arguments and returns only a status code, so callers see its effect only
        /// through that code and later reads.
        /// </summary>
        MitevexStatusCode ResetProducts();

        // PRODUCT APPLICATION DATA
        MitevexStatusCode UpsertProductApplicationData(ProductApplicationDataDto productAppDataDto);
        (ProductApplicationDataDto? productAppDataDto, MitevexStatusCode statusCode) GetLatestProductApplicationData(int productId, Guid? machineId = null);
        (IEnumerable<ProductApplicationDataDto>? productAppDataDtos, MitevexStatusCode statusCode) GetOutOfSyncProductAppData();
        /// <summary>
        /// Unlike the machine flags, this takes one whole ProductApplicationDataDto, so each call
        /// flags a single record.
        /// </summary>
        MitevexStatusCode FlagProductAppDataAsSynced(ProductApplicationDataDto productAppDataDto);
        MitevexStatusCode DeleteOldProductAppData();

        // PRODUCT LICENSES
        MitevexStatusCode SetProductLicenses(IEnumerable<ProductLicenseDto> productLicenseDtos);
        (IEnumerable<ProductLicenseDto>? productLicenseDtos, MitevexStatusCode statusCode) GetProductLicenses();
        MitevexStatusCode ResetProductLicenses();

        // PRODUCT LICENSE EXTENSIONS
        MitevexStatusCode SetProductLicenseExtensions(IEnumerable<ProductLicenseExtensionDto> licenseExtensions);
        (IEnumerable<ProductLicenseExtensionDto>? productLicenseExtensionDtos, MitevexStatusCode statusCode) GetProductLicenseExtensions();

        // PRODUCT INSTALL PACKAGES
        MitevexStatusCode UpsertInstallPackageInformation(InstallPackageInformationDto installPackageInformationDto);
        (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode) GetInstallPackageInformation(Guid packageId);
        (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode) GetInstallPackageInformation(int productId, Version version);
        (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode) GetLatestInstallPackageInformation(int productId);
        (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode) GetInstalledInstallPackageInformation(int productId);
        /// <summary>
        /// keepLatest is the only argument and the method returns no data, just a status code.
        /// </summary>
        MitevexStatusCode DeleteInstallPackages(int keepLatest);
        MitevexStatusCode ResetInstallPackageInformation();

        // PRODUCT VERSIONS
        MitevexStatusCode UpsertProductVersion(ProductVersionDto productVersion);
        (ProductVersionDto? productVersion, MitevexStatusCode statusCode) GetProductVersion(int productId, Guid packageId);
        (ProductVersionDto? productVersion, MitevexStatusCode statusCode) GetProductVersion(int productId, Version version);
        (ProductVersionDto? latestProductVersion, MitevexStatusCode statusCode) GetLatestProductVersion(int productId, bool applyManagementRules = true);

        // PRODUCT LICENSES VALIDATION
        MitevexStatusCode SetLicenseValidationMaps(IEnumerable<LicenseValidationMapDto> licenseValidationMapDtos);
        (IEnumerable<LicenseValidationMapDto>? licenseValidationMapDtos, MitevexStatusCode statusCode) GetLicenseValidationMaps();

        // PRODUCT MANAGEMENT RULES
        MitevexStatusCode SetManagementRules(IEnumerable<ProductVersionManagementDto> managementRules);
        (IEnumerable<ProductVersionManagementDto>? productVersionManagementDtos, MitevexStatusCode statusCode) GetManagementRules();
    }
}
