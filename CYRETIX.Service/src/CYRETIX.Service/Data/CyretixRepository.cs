using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using CYRETIX.Service.Data.Extensions;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Tables;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CYRETIX.Service.Data
{
    /// <summary>
    /// The configuration of this CYRETIX instance (the single DynamicConfig row and the local machine record),
    /// cached in memory and reloaded whenever it is written. The repository is a singleton: each call opens its
    /// own scope and <see cref="CyretixDbContext"/>.
    /// </summary>
    public partial class CyretixRepository : ICyretixRepository
    {
        private readonly IServiceProvider _provider;
        private readonly object _cacheLock = new();
        private readonly Lock _upsertLock = new(); // a look-up and the insert it decides on, as one step for concurrent callers
        private volatile bool _isCacheLoaded;
        private DynamicConfig _config = new();
        private MachineInformation? _localMachineInfoDbo;
        private bool _hasRegisteredEntities;

        public CyretixRepository(IServiceProvider provider)
        {
            _provider = provider;
        }

        public Guid? MachineId
        {
            get => Config.MachineId;
            set => UpdateConfig(config => config.MachineId = value);
        }

        public string? MitevexToken
        {
            get => Config.MitevexAuthToken;
            set => UpdateConfig(config => config.MitevexAuthToken = value);
        }

        public string? MachineSecret
        {
            get => Config.MachineSecret;
            set => UpdateConfig(config => config.MachineSecret = value);
        }

        public string? CyretixParentUrl
        {
            get => Config.CyretixParentUrl;
            set => UpdateConfig(config => config.CyretixParentUrl = value);
        }

        public string? CyretixParentToken
        {
            get => Config.CyretixParentAuthToken;
            set => UpdateConfig(config => config.CyretixParentAuthToken = value);
        }

        public ConnectionCodeDto? ConnectionCode
        {
            get
            {
                var config = Config;
                return config is { ConnectionCode: int code, ConnectionCodeExpiryUtc: DateTime expirationUtc }
                    ? new ConnectionCodeDto(code, expirationUtc)
                    : null;
            }
            set => UpdateConfig(config =>
            {
                config.ConnectionCode = value?.Code;
                config.ConnectionCodeExpiryUtc = value?.ExpirationUtc;
            });
        }

        public MachineInformationDto? LocalMachineInfo => LocalMachineInfoDbo?.ToDto();

        public bool IsInitialized => Config.MachineId.HasValue;

        /// <summary>Registered with MITEVEX: it holds a machine secret and at least one registered entity.</summary>
        public bool IsRegistered
        {
            get
            {
                EnsureCacheLoaded();
                return IsInitialized && !string.IsNullOrWhiteSpace(Config.MachineSecret) && _hasRegisteredEntities;
            }
        }

        public bool IsParent => IsRegistered;

        public bool HasParent => IsInitialized && !string.IsNullOrWhiteSpace(Config.CyretixParentUrl);

        public bool IsRoot => !HasParent;

        public bool IsConfigured => IsRegistered || HasParent;

        public CyretixRole CyretixRole
        {
            get
            {
                if (!IsConfigured)
                    return LocalMachineInfoDbo?.CyretixRole ?? CyretixRole.NONE;

                return (IsRegistered ? CyretixRole.SERVER : CyretixRole.NONE) | (HasParent ? CyretixRole.CLIENT : CyretixRole.NONE);
            }
        }

        /// <summary>
        /// Records that the package was installed on this machine (an install or an upgrade started at
        /// <paramref name="installDateTimeUtc"/>), and its version as the installed version of the product.
        /// The product confirms the installation later when it reports its version.
        /// </summary>
        public MitevexStatusCode RecordNewInstallation(Guid packageId, DateTime installDateTimeUtc)
        {
            try
            {
                Log.Verbose("CyretixRepository.RecordNewInstallation was called. PackageId: {PackageId}, InstallDateTimeUtc: {InstallDateTimeUtc}", packageId, installDateTimeUtc);
                using var upsertLockScope = _upsertLock.EnterScope(); // callers joining one install record it once

                if (LocalMachineInfoDbo is null)
                {
                    Log.Error("This instance of CYRETIX must be initialized before it can record installation history.");
                    return MitevexStatusCode.NOT_INITIALIZED;
                }

                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                var package = db.InstallPackages
                    .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                    .TryGetEntity(ipi => ipi.PackageId == packageId, out var packageExists);

                if (!packageExists)
                {
                    Log.Error("The specified package does not exist in the database. PackageId: {PackageId}", packageId);
                    return MitevexStatusCode.EntityNotFoundInDb;
                }

                var localMachine = db.Machines.Single(m => m.MachineId == LocalMachineInfoDbo.MachineId);

                var latestInstallation = db.InstallationHistories
                    .Where(ih => ih.MachineInformationId == localMachine.Id && ih.ProductId == package.ProductId)
                    .OrderByDescending(ih => ih.InstallDateTimeUtc)
                    .FirstOrDefault();

                if (latestInstallation is not null
                    && latestInstallation.Version == package.Version
                    && latestInstallation.InstallPackageInformationId == package.Id)
                {
                    Log.Verbose("The installation of the package is already recorded. PackageId: {PackageId}", packageId);
                    return MitevexStatusCode.OK_NoAction;
                }

                db.InstallationHistories.Add(new InstallationHistory
                {
                    MachineInformation = localMachine,
                    Product = package.Product,
                    InstallDateTimeUtc = installDateTimeUtc,
                    InstallPackageInformation = package,
                    Version = package.Version,
                    ReportDateTimeUtc = null,
                    IsSyncedWithServer = false
                });

                var productVersion = package.Product.ProductVersion;
                if (productVersion is null)
                {
                    productVersion = new ProductVersion { Id = package.ProductId };
                    db.ProductVersions.Add(productVersion);
                }

                productVersion.InstalledVersion = package.Version;
                productVersion.HistoryVersion = package.Version;

                try
                {
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to insert an installation record into the database. PackageId: {PackageId}", packageId);
                    return MitevexStatusCode.StatusInternalServerError_Database;
                }

                return MitevexStatusCode.StatusOk;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to record a new installation. PackageId: {PackageId}", packageId);
                return MitevexStatusCode.StatusInternalServerError;
            }
        }

        /// <summary>
        /// The cached configuration row.
        /// </summary>
        private DynamicConfig Config
        {
            get
            {
                EnsureCacheLoaded();
                return _config;
            }
        }

        /// <summary>
        /// The cached record of this machine, or null when this instance has none yet.
        /// </summary>
        private MachineInformation? LocalMachineInfoDbo
        {
            get
            {
                EnsureCacheLoaded();
                return _localMachineInfoDbo;
            }
        }

        private void EnsureCacheLoaded()
        {
            if (_isCacheLoaded)
                return;

            lock (_cacheLock)
            {
                if (!_isCacheLoaded)
                    ReloadCachedDatabaseProperties(null, null, null);
            }
        }

        /// <summary>
        /// Gets the configuration row tracked by <paramref name="db"/>, adding it when it does not exist yet.
        /// </summary>
        private static DynamicConfig GetConfig(CyretixDbContext db)
        {
            var config = db.DynamicConfigs.FirstOrDefault(c => c.Id == 0);
            if (config is null)
            {
                config = new DynamicConfig { Id = 0 };
                db.DynamicConfigs.Add(config);
            }

            return config;
        }

        /// <summary>
        /// Gets the record of this machine tracked by <paramref name="db"/>, or null.
        /// </summary>
        private static MachineInformation? GetLocalMachineInfo(CyretixDbContext db, DynamicConfig config)
            => config.MachineId is null ? null : db.Machines.FirstOrDefault(m => m.MachineId == config.MachineId);

        /// <summary>
        /// Refreshes the cached configuration, read again from the database under the cache lock: the objects a caller
        /// saved miss what another thread saved meanwhile, and a read made before another thread's write must not replace
        /// the newer cache that thread set.
        /// </summary>
        /// <returns>The record of this machine, or null when there is none.</returns>
        private MachineInformationDto? ReloadCachedDatabaseProperties(DynamicConfig? config, MachineInformation? localMachineInfo, IEnumerable<RegisteredEntity>? registeredEntities)
        {
            lock (_cacheLock)
            {
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                config = db.DynamicConfigs.AsNoTracking().FirstOrDefault(c => c.Id == 0) ?? new DynamicConfig();
                localMachineInfo = GetLocalMachineInfo(db, config);
                var hasRegisteredEntities = db.RegisteredEntities.Any();

                _config = config;
                _localMachineInfoDbo = localMachineInfo;
                _hasRegisteredEntities = hasRegisteredEntities;
                _isCacheLoaded = true;
            }

            return localMachineInfo?.ToDto();
        }

        /// <summary>
        /// Changes and saves the configuration row, then refreshes the cache.
        /// </summary>
        private void UpdateConfig(Action<DynamicConfig> update)
        {
            try
            {
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                var config = GetConfig(db);
                update(config);
                db.SaveChanges();

                ReloadCachedDatabaseProperties(config, null, null);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to save the configuration of this CYRETIX instance.");
                throw;
            }
        }
    }
}
