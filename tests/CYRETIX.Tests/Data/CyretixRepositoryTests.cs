using CYRETIX.Service.Data;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Key;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Common.Data;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using Xunit;

namespace CYRETIX.Tests.Data;

/// <summary>
/// The data layer on a temporary encrypted database file, with the repository and context registered as the service does.
/// </summary>
public sealed class CyretixRepositoryTests : IDisposable
{
    private const string ConnectionStringTemplate = "Data Source=[PATH];Password=[KEY]";
    private const string SchemaScriptTemplate = "CYRETIX.Service.Data.Schema_Scripts.Update_{Version}.sqlite";

    /// <summary>
    /// Two key versions, as DatabaseKey.Initialize registers from the hardware (where the board reports no version,
    /// as on these machines, its two keys are equal, so fixed keys are registered here instead).
    /// </summary>
    private static readonly Lazy<bool> DatabaseKeys = new(() =>
    {
        DatabaseKeyProvider.Register(1, "cyretix-test-key-version-1");
        DatabaseKeyProvider.Register(2, "cyretix-test-key-version-2");
        return true;
    });

    private readonly string _path = Path.Combine(Path.GetTempPath(), $"cyretix-test-{Guid.NewGuid():N}.db");
    private readonly List<ServiceProvider> _providers = [];
    private readonly Guid _machineId = Guid.NewGuid();
    private readonly Guid _childId = Guid.NewGuid();

    private string ConnectionString(string key) => ConnectionStringTemplate.Replace("[PATH]", _path).Replace("[KEY]", key);

    /// <summary>The registrations of CyretixService: a scoped context and the singleton repository.</summary>
    private ServiceProvider CreateServices(string key = "test-key")
    {
        var services = new ServiceCollection();
        services.AddDbContext<CyretixDbContext>(options => options.UseSqlite(ConnectionString(key)),
            contextLifetime: ServiceLifetime.Scoped, optionsLifetime: ServiceLifetime.Scoped);
        services.AddSingleton<ICyretixRepository, CyretixRepository>();
        var provider = services.BuildServiceProvider();
        _providers.Add(provider);
        return provider;
    }

    private static int UpdateSchema(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
        int QueryVersion() => db.Database.SqlQueryRaw<int>("SELECT DatabaseSchemaVersion FROM Schema WHERE Id = 0;").ToArray()[0];
        db.UpdateSchema(typeof(CyretixDbContext).Assembly, SchemaScriptTemplate, QueryVersion,
            version => db.Database.ExecuteSqlRaw("INSERT OR REPLACE INTO Schema (Id, DatabaseSchemaVersion) VALUES (0, {0});", version));
        db.Database.ExecuteSqlRaw("PRAGMA journal_mode = 'wal';"); // as the service's start-up
        return QueryVersion();
    }

    private ICyretixRepository CreateRepository()
    {
        var services = CreateServices();
        UpdateSchema(services);
        return services.GetRequiredService<ICyretixRepository>();
    }

    private static HardwareInformationDto Hardware(string name) =>
        new(name, "Debian", "Linux", "12", "x64", "", "QEMU", "CPU-1", "Test CPU", null, null, null, 1L << 33);

    private static ProductDto Product(int id) => new(id, new ProductFamilyDto(10, "Family", "A family"), $"Product {id}", "A product", "http://127.0.0.1/info");

    private static InstallPackageInformationDto Package(ProductDto product, Version version) =>
        new(Guid.NewGuid(), product, $"{product.Name} {version}", "Package", version, null, DateTime.UtcNow, [1, 2, 3, 4]);

    private void RegisterWithLocalMachine(ICyretixRepository repo)
    {
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertRegistrationInformation(new RegistrationInformationDto(new EntityDto(7, 70, "Farm"), _machineId, "secret")));
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertMachineInformation(new MachineInformationDto(_machineId, repo.CyretixRole, null, null, Hardware("parent"))).statusCode);
    }

    [Fact]
    public void Schema_FromEmptyDatabase_CreatesEveryMappedTableAndColumnOnceWithTheModelsNullability()
    {
        var services = CreateServices();
        Assert.Equal(0, UpdateSchema(services));
        Assert.Equal(0, UpdateSchema(services)); // up to date: nothing runs again

        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
        // Every mapped column exists, and one the model requires is NOT NULL, so a record without it is refused and its table stays readable
        var missing = db.Model.GetEntityTypes().SelectMany(entityType =>
        {
            var table = entityType.GetTableName()!;
            var columns = db.Database.SqlQueryRaw<string>($"SELECT name || ' ' || \"notnull\" AS Value FROM pragma_table_info('{table}')").ToList();
            return entityType.GetProperties().Select(p => $"{p.GetColumnName()} {(p.IsNullable ? 0 : 1)}").Except(columns).Select(c => $"{table}.{c}");
        }).ToList();
        Assert.True(missing.Count == 0, string.Join(", ", missing));
    }

    [Fact]
    public void Configuration_AndMachines_AreStoredAndFlaggedSynced()
    {
        var repo = CreateRepository();
        Assert.False(repo.IsInitialized);
        Assert.False(repo.IsConfigured);

        RegisterWithLocalMachine(repo);
        Assert.True(repo.IsRegistered && repo.IsParent && repo.IsRoot);
        Assert.Equal(CyretixRole.SERVER, repo.CyretixRole);
        Assert.Equal(_machineId, repo.LocalMachineInfo!.MachineId);
        Assert.Equal("Farm", Assert.Single(repo.GetEntities().entityDtos!).Alias);

        var (child, status) = repo.UpsertMachineInformation(new MachineInformationDto(_childId, CyretixRole.CLIENT, null, null, Hardware("child")));
        Assert.Equal(MitevexStatusCode.Success, status);
        Assert.Equal(_machineId, child!.CyretixParentMachineId);

        repo.CyretixParentUrl = "http://127.0.0.1:62111";
        repo.ConnectionCode = new ConnectionCodeDto(123456, new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc));

        // A new service instance reads the stored configuration
        var reopened = CreateServices().GetRequiredService<ICyretixRepository>();
        Assert.Equal(_machineId, reopened.MachineId);
        Assert.Equal("secret", reopened.MachineSecret);
        Assert.True(reopened.HasParent);
        Assert.Equal(123456, reopened.ConnectionCode!.Code);

        Assert.Equal(2, reopened.GetOutOfSyncMachineInformation().machineInfoDtos!.Count());
        Assert.Equal(MitevexStatusCode.Success, reopened.FlagMachinesSyncedWithServer([_machineId, _childId]));
        Assert.Empty(reopened.GetOutOfSyncMachineInformation().machineInfoDtos!);

        Assert.Equal(MitevexStatusCode.Success, reopened.SetMachineSyncTime(new MachineSyncTimeDto(_childId, DateTime.UtcNow)));
        Assert.Equal(_childId, Assert.Single(reopened.GetOutOfSyncMachineSyncTimes().machineSyncTimeDtos!).MachineId);
        Assert.Equal(MitevexStatusCode.Success, reopened.FlagMachineSyncTimesSyncedWithServer([_childId]));
        Assert.Empty(reopened.GetOutOfSyncMachineSyncTimes().machineSyncTimeDtos!);

        Assert.Equal(MitevexStatusCode.Success, reopened.ResetConfiguration());
        Assert.Equal(_machineId, reopened.MachineId);
        Assert.False(reopened.IsConfigured);
        Assert.Null(reopened.CyretixParentUrl);
        Assert.Null(reopened.ConnectionCode);
        Assert.Empty(reopened.GetEntities().entityDtos!);
    }

    [Fact]
    public void Products_VersionsAndInstallPackages_AreWrittenAndReadBack()
    {
        var repo = CreateRepository();

        // A version reported for a product the fresh database does not know yet keeps the product as a stub.
        repo.SetProductLocalVersion(5, new Version(1, 2, 3, 4));
        Assert.Equal(new Version(1, 2, 3, 4), repo.GetProduct(5).productDto!.LocalInstalledVersion);

        var product = Product(3);
        var package = Package(product, new Version(2, 0, 0, 0));
        var release = DateTime.UtcNow.AddDays(-1);
        Assert.Equal(MitevexStatusCode.Ok, repo.UpsertProductVersion(new ProductVersionDto(product, package, release)));

        Assert.Equal("Family", repo.GetProductFamily(3).productFamilyDto!.Name);
        Assert.Equal(2, repo.GetAllProducts().productDtos!.Count());
        Assert.Equal(package.Crc32Hash, repo.GetInstallPackageInformation(package.PackageId).installPackageInformationDto!.Crc32Hash);
        Assert.Equal(package.PackageId, repo.GetInstallPackageInformation(3, new Version(2, 0, 0, 0)).installPackageInformationDto!.PackageId);
        Assert.Equal(package.PackageId, repo.GetLatestInstallPackageInformation(3).installPackageInformationDto!.PackageId);
        Assert.Equal(package.PackageId, repo.GetProductVersion(3, new Version(2, 0, 0, 0)).productVersion!.InstallPackage!.PackageId);

        var (latest, status) = repo.GetLatestProductVersion(3);
        Assert.Equal(MitevexStatusCode.Ok, status);
        Assert.Equal(package.Version, latest!.InstallPackage!.Version);
    }

    [Fact]
    public void InstallationHistory_IsRecordedConfirmedAndFlaggedSynced()
    {
        var repo = CreateRepository();
        RegisterWithLocalMachine(repo);
        var product = Product(3);
        var package = Package(product, new Version(2, 1, 0, 0));
        repo.UpsertProductVersion(new ProductVersionDto(product, package, DateTime.UtcNow));

        var installTime = DateTime.UtcNow;
        Assert.Equal(MitevexStatusCode.StatusOk, repo.RecordNewInstallation(package.PackageId, installTime));
        Assert.Equal(MitevexStatusCode.OK_NoAction, repo.RecordNewInstallation(package.PackageId, installTime.AddMinutes(1)));
        Assert.Equal(package.PackageId, repo.GetInstalledInstallPackageInformation(3).installPackageInformationDto!.PackageId);
        Assert.Null(Assert.Single(repo.GetOutOfSyncInstallationHistories().productInstallationHistoryDtos!).ReportDateTimeUtc);

        // The product reports the installed version
        Assert.Equal(MitevexStatusCode.StatusOk, repo.SetProductLocalVersion(3, package.Version));
        var history = Assert.Single(repo.GetOutOfSyncInstallationHistories().productInstallationHistoryDtos!);
        Assert.NotNull(history.ReportDateTimeUtc);

        Assert.Equal(MitevexStatusCode.StatusOk, repo.UpsertInstallationHistory(history, flagSyncedWithServer: true));
        Assert.Empty(repo.GetOutOfSyncInstallationHistories().productInstallationHistoryDtos!);
    }

    [Fact]
    public void ProductAppData_IsStoredOnceReadAndFlaggedSynced()
    {
        var repo = CreateRepository();
        RegisterWithLocalMachine(repo);
        repo.UpsertProduct(Product(3));

        // A child's record, kept by its parent and synced upstream
        repo.UpsertMachineInformation(new MachineInformationDto(_childId, CyretixRole.CLIENT, null, null, Hardware("child")));
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertProductApplicationData(new ProductApplicationDataDto(_childId, 3, DateTime.UtcNow.AddMinutes(-2), "{\"child\":1}")));
        var first = new ProductApplicationDataDto(null, 3, DateTime.UtcNow.AddMinutes(-1), "{\"a\":1}");
        var second = new ProductApplicationDataDto(null, 3, DateTime.UtcNow, "{\"a\":2}");
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertProductApplicationData(first));
        Assert.Equal(MitevexStatusCode.Success_Record_Not_Added, repo.UpsertProductApplicationData(new ProductApplicationDataDto(null, 3, DateTime.UtcNow, "{\"a\":1}")));
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertProductApplicationData(second));
        Assert.Equal("{\"a\":2}", repo.GetLatestProductApplicationData(3).productAppDataDto!.AppData);

        var outOfSync = repo.GetOutOfSyncProductAppData().productAppDataDtos!.ToList();
        Assert.Equal(3, outOfSync.Count);
        foreach (var appData in outOfSync)
            Assert.Equal(MitevexStatusCode.Success, repo.FlagProductAppDataAsSynced(appData));
        Assert.Empty(repo.GetOutOfSyncProductAppData().productAppDataDtos!);

        // Synced records of this machine other than the latest one are deleted; other machines' records stay
        Assert.Equal(MitevexStatusCode.Success, repo.DeleteOldProductAppData());
        Assert.Equal("{\"child\":1}", repo.GetLatestProductApplicationData(3, _childId).productAppDataDto!.AppData);
        Assert.Equal(MitevexStatusCode.NotFound, repo.FlagProductAppDataAsSynced(outOfSync.Single(a => a.AppData == "{\"a\":1}")));
        Assert.Equal("{\"a\":2}", repo.GetLatestProductApplicationData(3, _machineId).productAppDataDto!.AppData);
    }

    [Fact]
    public void Licences_RulesAndExtensions_AreWrittenAndReadBack()
    {
        var repo = CreateRepository();
        var entityId = Guid.NewGuid();
        var license = new ProductLicenseDto
        {
            EntityId = entityId, EntityName = "Farm", ProductId = 3, ProductName = "Product 3", SupportPlanId = 1, SupportPlanName = "Plan",
            SupportPlanExpiration = new DateTime(2030, 1, 1), PrimarySupportPersonId = null, PrimarySupportPersonName = null,
            InitialInstallDate = null, InstalledByEntityId = null, InstalledByEntityName = null, SoftwareVersion = new Version(2, 0),
            RefreshDateTimeUtc = DateTime.UtcNow,
            Attributes = [new ProductLicenseAttributeDto { Id = 1, Name = "Seats", Value = 5 }],
            Features = [new ProductFeatureDto { Id = 2, Name = "Reports", StartDate = null, ThirdPartyId = null, RenewalDate = null }]
        };
        Assert.Equal(MitevexStatusCode.Success, repo.SetProductLicenses([license]));
        var stored = Assert.Single(repo.GetProductLicenses().productLicenseDtos!);
        Assert.Equal(5, Assert.Single(stored.Attributes).Value);
        Assert.Equal("Reports", Assert.Single(stored.Features).Name);

        Assert.Equal(MitevexStatusCode.Ok, repo.SetLicenseValidationMaps([new LicenseValidationMapDto { ProductId = 4, LicenseProductId = 3, LicenseFeatureId = 2 }]));
        Assert.Equal(3, Assert.Single(repo.GetLicenseValidationMaps().licenseValidationMapDtos!).LicenseProductId);

        var extension = new ProductLicenseExtensionDto
        {
            ProductId = 3, CreateDateTimeUtc = DateTime.UtcNow, LicenseExpirationStartDateTimeUtc = null,
            LicenseExpirationEndDateTimeUtc = new DateTime(2031, 1, 1), SupportPlanExtensionTimeSpan = TimeSpan.FromDays(30)
        };
        Assert.Equal(MitevexStatusCode.Ok, repo.SetProductLicenseExtensions([extension]));
        Assert.Equal(TimeSpan.FromDays(30), Assert.Single(repo.GetProductLicenseExtensions().productLicenseExtensionDtos!).SupportPlanExtensionTimeSpan);

        // A management rule caps the latest version offered for a product
        var product = Product(3);
        repo.UpsertProductVersion(new ProductVersionDto(product, Package(product, new Version(1, 0)), DateTime.UtcNow.AddDays(-2)));
        repo.UpsertProductVersion(new ProductVersionDto(product, Package(product, new Version(2, 0)), DateTime.UtcNow.AddDays(-1)));
        Assert.Equal(MitevexStatusCode.Ok, repo.SetManagementRules([new ProductVersionManagementDto { ClientGlobalId = 7, ProductId = 3, Version = new Version(1, 5) }]));
        Assert.Equal(new Version(1, 5), Assert.Single(repo.GetManagementRules().productVersionManagementDtos!).Version);
        Assert.Equal(new Version(1, 0), repo.GetLatestProductVersion(3).latestProductVersion!.InstallPackage!.Version);
        Assert.Equal(new Version(2, 0), repo.GetLatestProductVersion(3, applyManagementRules: false).latestProductVersion!.InstallPackage!.Version);

        Assert.Equal(MitevexStatusCode.Success, repo.ResetProductLicenses());
        Assert.Empty(repo.GetProductLicenses().productLicenseDtos!);
        Assert.Empty(repo.GetProductLicenseExtensions().productLicenseExtensionDtos!);
    }

    [Fact]
    public void LicenseValidationMaps_SetByConcurrentCallers_AreAllStored()
    {
        var repo = CreateRepository();
        var statuses = new MitevexStatusCode[40];
        Parallel.For(0, statuses.Length, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i => // each product's map by 8 callers at once
            statuses[i] = repo.SetLicenseValidationMaps([new LicenseValidationMapDto { ProductId = 4 + i / 8, LicenseProductId = 3, LicenseFeatureId = null }]));
        Assert.All(statuses, status => Assert.Equal(MitevexStatusCode.Ok, status));
    }

    [Fact]
    public void EnsureLatestKey_RekeysADatabaseMadeWithKeyVersion1()
    {
        _ = DatabaseKeys.Value;
        using (var services = CreateServices(DatabaseKeyProvider.GetKey(1)))
            UpdateSchema(services);
        SqliteConnection.ClearAllPools();

        Assert.True(DatabaseKey.EnsureLatestKey(ConnectionString));
        SqliteConnection.ClearAllPools();

        var repo = CreateServices(DatabaseKeyProvider.GetLatestKey()).GetRequiredService<ICyretixRepository>();
        Assert.Equal(MitevexStatusCode.Success, repo.UpsertRegistrationInformation(new RegistrationInformationDto(new EntityDto(1, 1, "Farm"), _machineId, "secret")));
        using var oldKey = new SqliteConnection(ConnectionString(DatabaseKeyProvider.GetKey(1)));
        Assert.Equal(26, Assert.Throws<SqliteException>(() => oldKey.Open()).SqliteErrorCode);
    }

    [Fact]
    public void EnsureLatestKey_DoesNotOpenADatabaseMadeWithAnUnknownKey()
    {
        _ = DatabaseKeys.Value;
        using (var services = CreateServices("unknown key"))
            UpdateSchema(services);
        SqliteConnection.ClearAllPools();

        Assert.False(DatabaseKey.EnsureLatestKey(ConnectionString));
        using var latestKey = new SqliteConnection(ConnectionString(DatabaseKeyProvider.GetLatestKey()));
        Assert.Equal(26, Assert.Throws<SqliteException>(() => latestKey.Open()).SqliteErrorCode);
    }

    public void Dispose()
    {
        foreach (var provider in _providers)
            provider.Dispose();
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
