/*
 * Stores, reads and tracks sync status of per-machine, per-product application data rows in the
 * database. UpsertProductApplicationData checks that the machine and product exist and skips the
 * write when the newest row for that pair already holds identical AppData. Otherwise it overwrites
 * the row with the same machine, product and report time, or adds one, and always marks it
 * unsynced. GetOutOfSyncProductAppData lists unsynced rows, and FlagProductAppDataAsSynced finds a
 * row by that same three-part key and marks it synced. Each method opens its own DI scope and
 * DbContext, and every method turns exceptions into status codes instead of throwing.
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
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRETIX.Service.Data;

/// <summary>
/// Provides database access for Obsafen Software Management Service related tables.
/// </summary>
public partial class CyretixRepository : ICyretixRepository
{
    /// <summary>
    /// Returns Success, Success_Record_Not_Added, ProductNotInitialized, NotFound,
    /// FatalError_Database or FatalError_Application, and never throws.
    /// </summary>
    public MitevexStatusCode UpsertProductApplicationData(ProductApplicationDataDto productAppDataDto)
    {
        // Any failure not caught by the inner save handler, including scope creation and the
        // lookup queries, ends up as FatalError_Application.
        try
        {
            Log.Verbose("CyretixRepository.UpsertProductApplicationData was called. ProductAppData: {@ProductAppData}", productAppDataDto);

            using IServiceScope scope = _provider.CreateScope();
            using CyretixDbContext db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // A null MachineId stands for the local machine, and the Config.MachineId fallback is
            // only used once IsInitialized is true.
            if (productAppDataDto.MachineId == null && !IsInitialized)
            {
                Log.Error("This instance of CYRETIX must be initialized before it can store product application data.");
                return MitevexStatusCode.ProductNotInitialized;
            }

            // Writing the resolved ID back into the DTO means the queries and log messages below
            // all see it.
            productAppDataDto.MachineId ??= Config.MachineId;

            // Validate the machine exists
            MachineInformation machine = db.Machines.TryGetEntity(machine => machine.MachineId == productAppDataDto.MachineId, out bool machineFound);
            // The lookup matches on MachineId, but the stored row links to the machine through its
            // database key machine.Id, set further down.
            if (!machineFound)
            {
                Log.Error("The specified machine does not exist in the database. MachineId: {MachineId}", productAppDataDto.MachineId);
                return MitevexStatusCode.NotFound;
            }

            // Validate the product exists
            Product product = db.Products.TryGetEntity(product => product.Id == productAppDataDto.ProductId, out bool productFound);
            // Failing either existence check returns NotFound before anything is written.
            if (!productFound)
            {
                Log.Error("The specified product does not exist in the database. ProductId: {ProductId}", productAppDataDto.ProductId);
                return MitevexStatusCode.NotFound;
            }

            // If the app data is the same as the most recent app data, then there is no need to insert a new record since the application data hasn't changed
            ProductApplicationData? latestMatchingProductApplicationData =
                db.ProductApplicationData.Include(pad => pad.MachineInformation)
                    .Include(pad => pad.Product).ThenInclude(p => p.ProductFamily)
                    .Include(pad => pad.Product).ThenInclude(p => p.ProductVersion)
                    .Where(pad => pad.MachineInformation.MachineId == productAppDataDto.MachineId && pad.Product.Id == productAppDataDto.ProductId)
                    .OrderByDescending(pad => pad.ReportDateTimeUtc)
                    .FirstOrDefault();

            // Only the newest row for the machine and product pair is compared, and its
            // ReportDateTimeUtc is ignored. With rows at 10:00 holding "A" and 11:00 holding "B",
            // new data "A" at 12:00 is still stored because the newest row holds "B". Resending
            // "B" at 12:00 returns without writing anything.
            if (latestMatchingProductApplicationData != null && latestMatchingProductApplicationData.AppData == productAppDataDto.AppData)
            {
                Log.Verbose("The provided app data is already stored in the database.");
                return MitevexStatusCode.Success_Record_Not_Added; // Uses a '2' to indicate a non-error response, but where inserting a record was not performed.
            }


            // Find an existing product app data record otherwise create a new one
            ProductApplicationData? productAppData =
                db.ProductApplicationData.Include(pad => pad.MachineInformation)
                    .Include(pad => pad.Product).ThenInclude(p => p.ProductFamily)
                    .Include(pad => pad.Product).ThenInclude(p => p.ProductVersion)
                    .TryGetEntity(pad =>
                        pad.MachineInformation.MachineId == productAppDataDto.MachineId
                        && pad.Product.Id == productAppDataDto.ProductId
                        && pad.ReportDateTimeUtc == productAppDataDto.ReportDateTimeUtc, out bool appDataFound)
                    ?? new ProductApplicationData();

            // Only a newly created entity needs Add; a row found with the same report time is
            // changed in place by the assignments below and saved by the same SaveChanges call.
            if (!appDataFound)
            {
                db.ProductApplicationData.Add(productAppData);
            }

            // Set the properties of the ProductApplicationData object
            productAppData.MachineInformationId = machine.Id;
            productAppData.ProductId = product.Id;
            // For a found row this leaves the time unchanged; for a new row it sets the time that
            // the lookup key relies on.
            productAppData.ReportDateTimeUtc = productAppDataDto.ReportDateTimeUtc;
            productAppData.AppData = productAppDataDto.AppData;
            // Resetting the flag on every write makes overwritten data show up again in
            // GetOutOfSyncProductAppData, even if that row had already been flagged as synced.
            productAppData.IsSyncedWithServer = false;

            // Save the changes to the database
            try
            {
                // Write failures are caught here so they report FatalError_Database rather than
                // the generic application error.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                // The entity is logged as a DTO, showing the values that failed to save.
                Log.Error(ex, "An error occurred while attempting to insert a DBO into the database. ProductAppData: {@ProductAppData}", productAppData.ToDto());
                return MitevexStatusCode.FatalError_Database;
            }

            return MitevexStatusCode.Success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to upsert product application data.");
            return MitevexStatusCode.FatalError_Application;
        }
    }

    /// <summary>
    /// Retrieves the latest product application data set for the specified product and machine.
    /// </summary>
    /// <param name="productId">The ID of the product to which the product application data belongs.</param>
    /// <param name="machineId">The ID of the machine to which the product application data belongs.</param>
    public (ProductApplicationDataDto? productAppDataDto, MitevexStatusCode statusCode) GetLatestProductApplicationData(int productId, Guid? machineId)
    {
        // A null machineId selects the local machine, under the same initialization rule as the
        // upsert.
        try
        {
            Log.Verbose("CyretixRepository.GetLatestProductApplicationData was called. ProductId: {ProductId}, MachineId: {MachineId}", productId, machineId);

            if (machineId == null && !IsInitialized)
            {
                Log.Error("This instance of CYRETIX must be initialized before the local machine ID can be used. (Assumed when null is passed in for machineId)");
                return (null, MitevexStatusCode.ProductNotInitialized);
            }

            machineId ??= Config.MachineId;

            using IServiceScope scope = _provider.CreateScope();
            using CyretixDbContext db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // The Include calls load the machine, product family and product version along with
            // each row, so ToDto has the related entities it reads. Ordering by descending report
            // time makes FirstOrDefault return the newest row.
            ProductApplicationData? productAppData = db.ProductApplicationData
                .Include(pad => pad.MachineInformation)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductFamily)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductVersion)
                .Where(pad => pad.MachineInformation.MachineId == machineId
                    && pad.Product.Id == productId)
                .OrderByDescending(pad => pad.ReportDateTimeUtc)
                .FirstOrDefault();

            // No rows for the pair is reported as an error-level NotFound.
            if (productAppData == null)
            {
                Log.Error("The product application data could not be found. ProductId: {ProductId}, MachineId: {MachineId}", productId, machineId);
                return (null, MitevexStatusCode.NotFound);
            }

            return (productAppData.ToDto(), MitevexStatusCode.Success);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to get product application data.");
            return (null, MitevexStatusCode.FatalError_Application);
        }
    }

    /// <summary>
    /// Retrieves a list of product app data that hasn't been synced with the server.
    /// </summary>
    public (IEnumerable<ProductApplicationDataDto>? productAppDataDtos, MitevexStatusCode statusCode) GetOutOfSyncProductAppData()
    {
        try
        {
            Log.Verbose("CyretixRepository.GetOutOfSyncProductAppData was called.");

            using IServiceScope scope = _provider.CreateScope();
            using CyretixDbContext db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // Rows from every machine are returned, not just the local one. ToList runs the query
            // while the context is still open, so ToDto works on loaded entities after the scope
            // is disposed. No unsynced rows gives an empty sequence with Success.
            IEnumerable<ProductApplicationDataDto> outOfSyncProductAppData = db.ProductApplicationData.Include(pad => pad.MachineInformation)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductFamily)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductVersion)
                .Where(dbo => dbo.IsSyncedWithServer == false)
                .ToList()
                .ToDto();

            return (outOfSyncProductAppData, MitevexStatusCode.Success);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to get product application data that is out of sync with the server.");
            return (null, MitevexStatusCode.FatalError_Application);
        }
    }

    /// <summary>
    /// Locates the row by machine, product and exact ReportDateTimeUtc, so a report time that
    /// differs in any way finds nothing and returns NotFound.
    /// </summary>
    public MitevexStatusCode FlagProductAppDataAsSynced(ProductApplicationDataDto productAppDataDto)
    {
        try
        {
            Log.Verbose("CyretixRepository.FlagProductAppDataAsSynced was called. ProductAppData: {@ProductAppData}", productAppDataDto);

            using IServiceScope scope = _provider.CreateScope();
            using CyretixDbContext db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // As elsewhere, a null MachineId means the local machine and requires initialization.
            if (productAppDataDto.MachineId == null && !IsInitialized)
            {
                Log.Error("This instance of CYRETIX must be initialized before the local machine ID can be used. (Assumed when null is passed in for machineId)");
                return MitevexStatusCode.ProductNotInitialized;
            }

            productAppDataDto.MachineId ??= Config.MachineId;

            ProductApplicationData? productAppData = db.ProductApplicationData
                .Include(pad => pad.MachineInformation)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductFamily)
                .Include(pad => pad.Product).ThenInclude(p => p.ProductVersion)
                .TryGetEntity(pad =>
                    pad.MachineInformation.MachineId == productAppDataDto.MachineId
                    && pad.Product.Id == productAppDataDto.ProductId
                    && pad.ReportDateTimeUtc == productAppDataDto.ReportDateTimeUtc, out bool appDataFound)
                ?? new ProductApplicationData();

            // Unlike the other lookups, a missing row here is only logged at Verbose level.
            if (!appDataFound)
            {
                Log.Verbose("There is no respective product application data stored in the database.");
                return MitevexStatusCode.NotFound;
            }

            // Only the flag changes; the row's data and report time are left as stored.
            productAppData.IsSyncedWithServer = true;

            // Save the changes to the database
            try
            {
                // Save failures return FatalError_Database, separate from the outer handler's
                // FatalError_Application.
                db.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to remove a DBO from the database or mark it as synced. ProductAppData: {@ProductAppData}", productAppData.ToDto());
                return MitevexStatusCode.FatalError_Database;
            }

            return MitevexStatusCode.Success;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to flag a ProductAppData record as synced with the server: {@ProductAppData}", productAppDataDto);
            // The incoming DTO is logged, with its MachineId already resolved if the fallback ran
            // before the failure.
            return MitevexStatusCode.FatalError_Application;
        }
    }
}
