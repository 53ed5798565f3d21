/*
 * Records each machine's product installations in the database and tracks which records still need
 * sending to a server. ReportInstallationSucceeded works on a context that the caller supplies. It
 * either adds a new history row for the local machine or fills in the report time and package on
 * the newest row that matches. GetOutOfSyncInstallationHistories reads every row whose
 * IsSyncedWithServer flag is false and maps the rows to DTOs, and UpsertInstallationHistory writes
 * a DTO back. Local data changes clear the sync flag so the out-of-sync query picks them up again,
 * and failures are logged and returned as status codes.
 */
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
    public partial class CyretixRepository : ICyretixRepository
    {
        /// <summary>
        /// Uses the context passed in rather than opening its own scope, so the caller owns the
        /// context's lifetime and its other pending changes. LocalMachineInfoDbo must already be
        /// set, or the method returns NOT_INITIALIZED before touching the database.
        /// </summary>
        private MitevexStatusCode ReportInstallationSucceeded(CyretixDbContext db, int productId, Version version)
        {
            try
            {
                Log.Verbose("CyretixRepository.ReportInstallationSucceeded was called. ProductId: {ProductId}, Version: {Version}", productId, version);

                // One timestamp is taken up front, so a new row gets identical InstallDateTimeUtc
                // and ReportDateTimeUtc values.
                var reportTime = DateTime.UtcNow;

                if (LocalMachineInfoDbo is null)
                {
                    Log.Error($"This instance of CYRETIX must be initialized before it can record installation history.");
                    return MitevexStatusCode.NOT_INITIALIZED;
                }

                // Single throws if the local machine row is missing or duplicated, and the outer
                // catch turns that into StatusInternalServerError.
                var localMachine = db.Machines.Single(m =>
                    m.MachineId == LocalMachineInfoDbo.MachineId);

                // Install packages are loaded with the product so that the package lookup further
                // down runs over this in-memory collection. The out flag is checked before
                // dboProduct is used.
                var dboProduct = db.Products
                    .Include(p => p.ProductFamily)
                    .Include(p => p.ProductVersion)
                    .Include(p => p.InstallPackages)
                    .TryGetEntity(p => p.Id == productId, out var productExists);

                if (!productExists)
                {
                    Log.Error("The specified product does not exist in the database. ProductId: {ProductId}", productId);
                    return MitevexStatusCode.StatusBadRequest_ProductId;
                }

                // The descending order on install time puts the newest installation for this
                // machine and product first. If no row is found, a blank InstallationHistory keeps
                // the variable non-null, and installationExists decides what happens to it.
                var dboInstallation = db.InstallationHistories
                        .Include(ih => ih.MachineInformation)
                        .Include(ih => ih.Product)
                        .ThenInclude(p => p.ProductFamily)
                        .Include(ih => ih.Product)
                        .ThenInclude(p => p.ProductVersion)
                        .Include(ih => ih.Product)
                        .ThenInclude(p => p.InstallPackages)
                        .Include(ih => ih.InstallPackageInformation)
                        .ThenInclude(ipi => ipi.Product)
                        .ThenInclude(p => p.ProductFamily)
                        .Include(ih => ih.InstallPackageInformation)
                        .ThenInclude(ipi => ipi.Product)
                        .ThenInclude(p => p.ProductVersion)
                        .OrderByDescending(ih => ih.InstallDateTimeUtc)
                        .TryGetEntity(i => i.MachineInformation.MachineId == localMachine.MachineId &&
                                           i.ProductId == productId, out var installationExists) ?? new InstallationHistory();

                // Matches on product and exact version. The result is null when no package has
                // that version, and SingleOrDefault throws if two packages do.
                var dboPackage = dboProduct.InstallPackages.SingleOrDefault(package =>
                        package.Product.Id == productId && package.Version == version);

                // A new row is added when there is no history yet or when the newest row has a
                // different version. For example, with 1.2.0 stored, a report of 1.3.0 inserts a
                // row, while a repeated 1.2.0 falls through to the update branch.
                if (!installationExists || dboInstallation.Version != version)
                {
                    dboInstallation = new InstallationHistory
                    {
                        MachineInformation = localMachine,
                        Product = dboProduct,
                        InstallDateTimeUtc = reportTime,
                        InstallPackageInformation = dboPackage,
                        Version = version,
                        ReportDateTimeUtc =  reportTime,
                        IsSyncedWithServer = false
                    };

                    db.InstallationHistories.Add(dboInstallation);
                }

                else
                {
                    // An existing row for the same version is left alone if it already has both a
                    // report time and a package. It is also left alone if no package matches this
                    // version. Either case returns StatusConflict_UpToDate without saving.
                    if ((dboInstallation.ReportDateTimeUtc.HasValue && dboInstallation.InstallPackageInformation is not null) || dboPackage is null) return MitevexStatusCode.StatusConflict_UpToDate;
                    
                    // Fills in the missing report data and clears the sync flag, so the updated
                    // row is returned again by GetOutOfSyncInstallationHistories.
                    dboInstallation.InstallPackageInformation = dboPackage;
                    dboInstallation.ReportDateTimeUtc = reportTime;
                    dboInstallation.IsSyncedWithServer = false;
                }

                bool success;
                try
                {
                    // SaveChanges returns the number of affected rows, and zero is reported as
                    // StatusConflict_UpToDate rather than as success.
                    success = db.SaveChanges() > 0;
                }
                catch (Exception ex)
                {
                    // A write failure gets the database-specific status here, which keeps it
                    // distinct from other failures that reach the outer handler.
                    Log.Error(ex, "An error occurred while attempting to insert an installation record into the database. Installation: {@Installation}", dboInstallation.ToDto());
                    return MitevexStatusCode.StatusInternalServerError_Database;
                }

                if (!success) return MitevexStatusCode.StatusConflict_UpToDate;

                return MitevexStatusCode.StatusOk;
            }

            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to report an installation was successful.");
                return MitevexStatusCode.StatusInternalServerError;
            }
        }

        /// <summary>
        /// On failure, returns a null collection with an error status. On success, the collection
        /// may be empty while the status is still StatusOk.
        /// </summary>
        public (IEnumerable<MachineProductInstallationHistoryDto>?, MitevexStatusCode) GetOutOfSyncInstallationHistories()
        {
            try
            {
                Log.Verbose("CyretixRepository.GetOutOfSyncInstallationHistories was called.");

                // The scope gives this call its own context, which is disposed on return. ToList
                // runs the query before that disposal.
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // The includes load the machine, product family, product version and package
                // product that ToDto needs to build each DTO.
                var installationHistoryDboList = db.InstallationHistories
                    .Include(ih => ih.MachineInformation)
                    .Include(ih => ih.Product)
                    .ThenInclude(p => p.ProductFamily)
                    .Include(ih => ih.Product)
                    .ThenInclude(p => p.ProductVersion)
                    .Include(ih => ih.InstallPackageInformation)
                    .ThenInclude(ipi => ipi.Product)
                    .ThenInclude(p => p.ProductFamily)
                    .Include(ih => ih.InstallPackageInformation)
                    .ThenInclude(ipi => ipi.Product)
                    .ThenInclude(p => p.ProductVersion)
                    .Where(dbo => dbo.IsSyncedWithServer == false)
                    .ToList();

                var installationHistoryDto =  installationHistoryDboList.ToDto();

                return (installationHistoryDto, MitevexStatusCode.StatusOk);
            }

            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to get InstallationHistories that are out of sync with the server.");
                return (null, MitevexStatusCode.StatusInternalServerError);
            }
        }

        /// <summary>
        /// Upserts an installation history record to the database. If it already exists, its properties 
        /// will be updated with values from the specified <see cref="MachineProductInstallationHistoryDto"/>.
        /// </summary>
        /// <param name="installationHistoryDto"> The <see cref="MachineProductInstallationHistoryDto"/> to upsert. </param>
        /// <param name="flagSyncedWithServer"> Indicates whether the installation is synced with the server. If not specified it
        /// will be automatically determined based on whether changes were made to the database. </param>
        /// <returns> <see cref="MitevexStatusCode.StatusOk"/> on success. Returns <see cref="MitevexStatusCode.StatusConflict_UpToDate"/> if nothing was changed. 
        /// Returns <see cref="MitevexStatusCode.StatusInternalServerError_Database"/> if saving fails. </returns>
        public MitevexStatusCode UpsertInstallationHistory(MachineProductInstallationHistoryDto installationHistoryDto, bool flagSyncedWithServer = false)
        {
            try
            {
                Log.Verbose("CyretixRepository.UpsertInstallationHistory was called. InstallationHistory: {@InstallationHistory}, FlagSyncedWithServer: {FlagSyncedWithServer}",
                    installationHistoryDto, flagSyncedWithServer);

                //Query the database
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Each Single throws if the machine, product or package named by the DTO is
                // absent, which ends in StatusInternalServerError. The package is looked up only
                // when the DTO has one.
                var dboMachine = db.Machines.Single(machine => machine.MachineId == installationHistoryDto.MachineInformation.MachineId);
                var dboProduct = db.Products.Single(product => product.Id == installationHistoryDto.Product.ProductId);
                InstallPackageInformation? dboInstallPackageInformation = null;
                
                if (installationHistoryDto.InstallPackageInformation is not null)
                {
                    dboInstallPackageInformation = db.InstallPackages.Single(package => package.PackageId == installationHistoryDto.InstallPackageInformation.PackageId);
                }
                
                // Try to get entity. If not, create new
                var dboInstallationHistory = db.InstallationHistories.Include(ih => ih.MachineInformation)
                        .Include(ih => ih.Product)
                        .ThenInclude(p => p.ProductFamily)
                        .Include(ih => ih.Product)
                        .ThenInclude(p => p.ProductVersion)
                        .Include(ih => ih.InstallPackageInformation)
                        .ThenInclude(ipi => ipi.Product)
                        .ThenInclude(p => p.ProductFamily)
                        .Include(ih => ih.InstallPackageInformation)
                        .ThenInclude(ipi => ipi.Product)
                        .ThenInclude(p => p.ProductVersion)
                        .TryGetEntity(dbo => dbo.MachineInformation.MachineId == installationHistoryDto.MachineInformation.MachineId &&
                                             dbo.Product.Id == installationHistoryDto.Product.ProductId &&
                                             dbo.InstallDateTimeUtc == installationHistoryDto.InstallDateTimeUtc, out var dbExists) ?? new InstallationHistory();
                    
                // Every field is overwritten from the DTO, whether the row is new or existing. A
                // row's identity is its machine, product and exact InstallDateTimeUtc, so a DTO
                // with a different install time always creates a new row.
                dboInstallationHistory.MachineInformation = dboMachine;
                dboInstallationHistory.Product = dboProduct;
                dboInstallationHistory.InstallDateTimeUtc = installationHistoryDto.InstallDateTimeUtc;
                dboInstallationHistory.InstallPackageInformation = dboInstallPackageInformation;
                dboInstallationHistory.ReportDateTimeUtc = installationHistoryDto.ReportDateTimeUtc;
                dboInstallationHistory.Version = installationHistoryDto.Version;

                if (!dbExists)
                    db.InstallationHistories.Add(dboInstallationHistory);

                // The transaction covers both saves, so a data change and its sync flag are
                // committed together. Returning early without Commit leaves the transaction to
                // roll back when it is disposed.
                using var transaction = db.Database.BeginTransaction();
                bool success;
                // Flag the installation as out of sync if data was actually updated, otherwise flag it as synced if requested
                try
                {
                    success = db.SaveChanges() > 0;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to insert a DBO into the database. Installation: {@Installation}", dboInstallationHistory.ToDto());
                    return MitevexStatusCode.StatusInternalServerError_Database;
                }

                // If the first save changed anything, including an insert, the row is marked out
                // of sync. If the DTO matched the stored row exactly, the first save returns 0,
                // and the row is marked synced only when flagSyncedWithServer is true.
                if(success)
                    dboInstallationHistory.IsSyncedWithServer = false;

                else if (flagSyncedWithServer)
                    dboInstallationHistory.IsSyncedWithServer = true;

                try
                {
                    // The second save can still make success true. For example, an unchanged row
                    // that moves from unsynced to synced affects one row here, so the method
                    // returns StatusOk.
                    if (db.SaveChanges() > 0) success = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to set the IsSyncedWithServer flag in the database. Installation: {@Installation}", dboInstallationHistory.ToDto());
                    return MitevexStatusCode.StatusInternalServerError_Database;
                }

                transaction.Commit();

                // StatusConflict_UpToDate is returned only when neither save changed a row, such
                // as an identical DTO for a row that is already synced.
                return !success ? MitevexStatusCode.StatusConflict_UpToDate : MitevexStatusCode.StatusOk;
            }

            catch (Exception ex)
            {
                Log.Error(ex,"An error occurred while attempting to upsert Installation: {@Installation}, FlagSyncedWithServer: {FlagSyncedWithServer}",
                    installationHistoryDto, flagSyncedWithServer);
                return MitevexStatusCode.StatusInternalServerError;
            }
        }
    }
}
