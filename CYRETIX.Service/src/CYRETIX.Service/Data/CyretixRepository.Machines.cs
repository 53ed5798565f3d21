/*
 * Stores registered entities, the configuration row and machine records, and reports each outcome
 * as a MitevexStatusCode, paired with a DTO where there is data to return. Each public method
 * opens its own DI scope and resolves a fresh CyretixDbContext from it, so no tracked entities
 * outlive a call, and it catches exceptions instead of throwing them. Writes that change the
 * configuration, the entity set or this machine's own row call ReloadCachedDatabaseProperties only
 * after a successful save. When a save actually changes machine data, the row is flagged as out of
 * sync with the server; the GetOutOfSync methods read those flags and FlagMachinesSyncedWithServer
 * clears the machine flag. Machine writes and the sync-time query return NOT_INITIALIZED while
 * Config.MachineId is null.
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

namespace CYRETIX.Service.Data;

public partial class CyretixRepository : ICyretixRepository
{
    /// <summary>
    /// Inserts or updates the entity keyed by GlobalId and, in the same context, writes the machine
    /// id and secret onto the config row, so one SaveChanges persists both. A failed save gives
    /// DATABASE_ERROR, and any other exception gives UNKNOWN_ERROR.
    /// </summary>
    public MitevexStatusCode UpsertRegistrationInformation(RegistrationInformationDto registrationInformationDto)
    {
        try
        {
            Log.Verbose("CyretixRepository.UpsertRegistrationInformation was called. RegistrationInformation: {@RegistrationInformation}", registrationInformationDto);
            // The scope and the context are disposed when the method returns, whichever return
            // path is taken.
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // TryGetEntity yields the matching row or null and sets found; the null case falls
            // back to a new row that is added below.
            var dbo = dbContext.RegisteredEntities.TryGetEntity(dbo => dbo.GlobalId == registrationInformationDto.Entity.GlobalId, out var found) ?? new RegisteredEntity();

            dbo.GlobalId = registrationInformationDto.Entity.GlobalId;
            dbo.HerdNumber = registrationInformationDto.Entity.HerdNumber;
            dbo.Alias = registrationInformationDto.Entity.Alias;

            // Only a new row needs Add; changes to a row that was found are tracked and picked up
            // by SaveChanges.
            if (!found)
            {
                dbContext.RegisteredEntities.Add(dbo);
            }
            
            // GetConfig reads the config row through this same context, which is why its changes
            // are saved together with the entity.
            var config = GetConfig(dbContext);
            config.MachineId = registrationInformationDto.MachineId;
            config.MachineSecret = registrationInformationDto.MachineSecret;

            try
            {
                dbContext.SaveChanges();
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to insert a DBO into the database. RegistrationInformation: {@RegistrationInformation}", dbo.ToDto());
                return MitevexStatusCode.DATABASE_ERROR;
            }
            
            // This is reached only after a successful save, and the updated config row is passed
            // as the first argument.
            ReloadCachedDatabaseProperties(config, null, null);
            return MitevexStatusCode.SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to upsert RegistrationInformation: {@RegistrationInformation}", registrationInformationDto);
            return MitevexStatusCode.UNKNOWN_ERROR;
        }
    }

    /// <summary>
    /// Loads every registered entity and maps the list to DTOs. An empty table gives an empty
    /// sequence with SUCCESS; null is returned only when an exception is caught.
    /// </summary>
    public (IEnumerable<EntityDto>?, MitevexStatusCode) GetEntities()
    {
        try
        {
            Log.Verbose("CyretixRepository.GetEntities was called.");
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var entities = dbContext.RegisteredEntities.ToList().ToDto();
            return (entities, MitevexStatusCode.SUCCESS);
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to get a list of registered entities.");
            return (null, MitevexStatusCode.UNKNOWN_ERROR);
        }
    }

    public (EntityDto?, MitevexStatusCode) GetEntity(int clientGlobalId)
    {
        try
        {
            Log.Verbose("CyretixRepository.GetEntity was called. ClientGlobalId: {ClientGlobalId}", clientGlobalId);
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // When found is false, the method returns NOT_FOUND before dbo is used, so ToDto below
            // always receives a row.
            var dbo = dbContext.RegisteredEntities.TryGetEntity(dbo => dbo.GlobalId == clientGlobalId, out var found);
            if (!found)
            {
                Log.Error("The specified entity does not exist. ClientGlobalId: {ClientGlobalId}", clientGlobalId);
                return (null, MitevexStatusCode.NOT_FOUND);
            }
            
            return (dbo.ToDto(), MitevexStatusCode.SUCCESS);
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to get a registered entity.");
            return (null, MitevexStatusCode.UNKNOWN_ERROR);
        }
    }

    /// <summary>
    /// Deletes the entity with the given GlobalId. A missing entity gives NO_CONTENT rather than an
    /// error, so a repeated call returns SUCCESS the first time and NO_CONTENT after that.
    /// </summary>
    public MitevexStatusCode RemoveEntity(int clientGlobalId)
    {
        try
        {
            Log.Verbose("CyretixRepository.RemoveEntity was called. ClientGlobalId: {ClientGlobalId}", clientGlobalId);
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var dbo = dbContext.RegisteredEntities.TryGetEntity(dbo => dbo.GlobalId == clientGlobalId, out var found);
            if (!found)
            {
                Log.Debug("The specified entity does not exist. ClientGlobalId: {ClientGlobalId}", clientGlobalId);
                return MitevexStatusCode.NO_CONTENT;
            }

            dbContext.RegisteredEntities.Remove(dbo);

            try
            {
                dbContext.SaveChanges();
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to remove a DBO from the database. RegisteredEntity: {@RegisteredEntity}", dbo.ToDto());
                return MitevexStatusCode.DATABASE_ERROR;
            }

            ReloadCachedDatabaseProperties(null, null, null);
            return MitevexStatusCode.SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to remove a registered entity.");
            return MitevexStatusCode.UNKNOWN_ERROR;
        }
    }

    /// <summary>
    /// Clears the auth, secret, parent and connection-code values on the config row, demotes the
    /// local machine row to SECONDARY with no parent, and deletes every registered entity.
    /// MachineId is not among the cleared values.
    /// </summary>
    public MitevexStatusCode ResetConfiguration()
    {
        try
        {
            Log.Verbose("CyretixRepository.ResetConfiguration was called.");
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
            // If SaveChanges throws, the method returns before Commit, and disposing the
            // uncommitted transaction rolls it back.
            using var transaction = dbContext.Database.BeginTransaction();
            
            var config = GetConfig(dbContext);
            config.MitevexAuthToken = null;
            config.MachineSecret = null;
            config.CyretixParentUrl = null;
            config.CyretixParentAuthToken = null;
            config.ConnectionCode = null;
            config.ConnectionCodeExpiryUtc = null;

            // The local machine row may be null; in that case only the config values and the
            // entities are changed.
            var localMachineInfo = GetLocalMachineInfo(dbContext, config);
            if (localMachineInfo != null)
            {
                localMachineInfo.CyretixParentMachineId = null;
                localMachineInfo.CyretixRole = CyretixRole.SECONDARY;
            }
            
            var entities = dbContext.RegisteredEntities.ToArray();
            // With an empty table, RemoveRange is skipped and the deletion step does nothing.
            if (entities.Length > 0)
            {
                dbContext.RegisteredEntities.RemoveRange(entities);
            }

            try
            {
                dbContext.SaveChanges();
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to remove configuration values from the database.");
                return MitevexStatusCode.DATABASE_ERROR;
            }
            
            // The commit happens only after the save succeeds, and the cache reload comes after
            // the commit.
            transaction.Commit();
            ReloadCachedDatabaseProperties(null, null, null);
            return MitevexStatusCode.SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to reset the configuration.");
            return MitevexStatusCode.UNKNOWN_ERROR;
        }
    }

    /// <summary>
    /// Returns every machine row whose IsSyncedWithServer flag is false, this machine's own row
    /// included. The filter runs in the database before the rows are mapped to DTOs.
    /// </summary>
    public (IEnumerable<MachineInformationDto>?, MitevexStatusCode) GetOutOfSyncMachineInformation()
    {
        try
        {
            Log.Verbose("CyretixRepository.GetOutOfSyncMachineInformation was called.");
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var outOfSyncInfo = dbContext.Machines.Where(dbo => dbo.IsSyncedWithServer == false);
            return (outOfSyncInfo.ToList().ToDto(), MitevexStatusCode.SUCCESS);
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to get machines that are out of sync with the server.");
            return (null, MitevexStatusCode.UNKNOWN_ERROR);
        }
    }

    /// <summary>
    /// Inserts or updates a machine row keyed by MachineId, copying the role and hardware fields
    /// from the DTO. Returns NOT_INITIALIZED when Config.MachineId is null, MACHINE_NO_MACHINE_ID
    /// when the DTO has no id, NO_CONTENT when the save changed no rows, and otherwise SUCCESS with
    /// the stored machine as a DTO.
    /// </summary>
    public (MachineInformationDto?, MitevexStatusCode) UpsertMachineInformation(MachineInformationDto machineInformationDto)
    {
        try
        {
            Log.Verbose("CyretixRepository.UpsertMachineInformation was called. Machine: {@Machine}", machineInformationDto);
            if (Config.MachineId == null)
            {
                Log.Error("This instance of CYRETIX is not initialized. The machine cannot be stored.");
                return (null, MitevexStatusCode.NOT_INITIALIZED);
            }
            
            if (machineInformationDto.MachineId == null)
            {
                Log.Error("The provided machine information does not have a machine ID. It cannot be stored.");
                return (null, MitevexStatusCode.MACHINE_NO_MACHINE_ID);
            }

            // A machine whose id differs from Config.MachineId is treated as another machine;
            // matching ids mean the record describes this machine itself.
            var isSelf = machineInformationDto.MachineId == Config.MachineId;
            var isOther = machineInformationDto.MachineId != Config.MachineId;
            // True for another machine that has no parent or already names this machine as its
            // parent. Example: Config.MachineId is A and the DTO is for B with a null parent, so B
            // is stored with parent A. If B names C as its parent, C is kept. For A itself, the
            // parent is stored as given.
            var isCurrentParent = isOther && (machineInformationDto.CyretixParentMachineId == null || machineInformationDto.CyretixParentMachineId == Config.MachineId);
            
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
            
            var dbo = dbContext.Machines.TryGetEntity(dbo => dbo.MachineId == machineInformationDto.MachineId!.Value, out var found) ?? new MachineInformation();

            dbo.MachineId = machineInformationDto.MachineId.Value;
            dbo.CyretixParentMachineId = isCurrentParent ? Config.MachineId : machineInformationDto.CyretixParentMachineId;
            dbo.CyretixRole = machineInformationDto.CyretixRole;
            dbo.SystemName = machineInformationDto.HardwareInformation.SystemName;
            dbo.OSManufacturer = machineInformationDto.HardwareInformation.OSManufacturer;
            dbo.OSName = machineInformationDto.HardwareInformation.OSName;
            dbo.OSVersion = machineInformationDto.HardwareInformation.OSVersion;
            dbo.OSArchitecture = machineInformationDto.HardwareInformation.OSArchitecture;
            dbo.OSSerialNumber = machineInformationDto.HardwareInformation.OSSerialNumber;
            dbo.SystemManufacturer = machineInformationDto.HardwareInformation.SystemManufacturer;
            dbo.ProcessorId = machineInformationDto.HardwareInformation.ProcessorId;
            dbo.ProcessorName = machineInformationDto.HardwareInformation.ProcessorName;
            // Null base-board values are stored as empty strings; all other hardware fields are
            // copied exactly as given.
            dbo.BaseBoardManufacturer = machineInformationDto.HardwareInformation.BaseBoardManufacturer ?? string.Empty;
            dbo.BaseBoardProduct = machineInformationDto.HardwareInformation.BaseBoardProduct ?? string.Empty;
            dbo.BaseBoardVersion = machineInformationDto.HardwareInformation.BaseBoardVersion ?? string.Empty;
            dbo.PhysicalMemoryBytes = (ulong)machineInformationDto.HardwareInformation.PhysicalMemoryBytes;
            
            if (!found)
            {
                dbContext.Machines.Add(dbo);
            }

            // The transaction starts before the first save, so the data save and the flag save
            // below commit or roll back together.
            using var transaction = dbContext.Database.BeginTransaction();
            
            bool saveStatus;
            try
            {
                // saveStatus is true only when at least one row was written. Under EF change
                // tracking, an existing row whose copied values all equal the stored ones writes
                // nothing, so saveStatus is false.
                saveStatus = dbContext.SaveChanges() > 0;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to " + (found ? "update" : "insert") + " a machine record. Machine: {@Machine}", dbo.ToDto());
                return (null, MitevexStatusCode.DATABASE_ERROR);
            }

            var needsSave = false;
            if (saveStatus)
            {
                // The out-of-sync flag is set in a separate second save, after the first save
                // shows that a real change happened. Setting it before the first save would make
                // every call count as a change.
                dbo.IsSyncedWithServer = false;
                needsSave = true;
            }

            // For this machine's own row, any stored sync time is cleared and its sync-time flag
            // is set as synced. This can run even when saveStatus is false. Example: an unchanged
            // self upsert with a stored sync time still saves and commits, yet returns NO_CONTENT.
            if (isSelf && dbo.LastSyncDateTimeUtc != null)
            {
                dbo.LastSyncDateTimeUtc = null;
                dbo.IsSyncTimeSyncedWithServer = true;
                needsSave = true;
            }

            if (needsSave)
            {
                try
                {
                    dbContext.SaveChanges();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to mark a machine as out-of-sync with the server. MachineInfo: {@MachineInfo}", dbo.ToDto());
                    return (null, MitevexStatusCode.DATABASE_ERROR);
                }
            }
            
            // Both earlier error returns leave the transaction uncommitted, so it is rolled back
            // when disposed.
            transaction.Commit();
            
            if (!saveStatus)
            {
                // When nothing changed, the caller's own DTO is returned rather than one mapped
                // from the stored row.
                return (machineInformationDto, MitevexStatusCode.NO_CONTENT);
            }
            
            // If the machine information is of this machine, reload the cached configuration properties.
            if (isSelf)
            {
                // For this machine, the returned DTO comes from ReloadCachedDatabaseProperties,
                // which is given the saved row.
                var updatedDto = ReloadCachedDatabaseProperties(null, dbo, null);
                return (updatedDto, MitevexStatusCode.SUCCESS);
            }
            
            // For another machine, the DTO is mapped from the saved row, so its parent may differ
            // from the input, as computed above.
            return (dbo.ToDto(), MitevexStatusCode.SUCCESS);
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to upsert MachineInformation: {@MachineInformation}", machineInformationDto);
            return (null, MitevexStatusCode.UNKNOWN_ERROR);
        }
    }

    /// <summary>
    /// Sets IsSyncedWithServer on each machine whose id is in machineIds. Ids with no row are
    /// ignored, and an empty list saves nothing and still returns SUCCESS. Every exception, not
    /// only a save failure, is reported as DATABASE_ERROR.
    /// </summary>
    public MitevexStatusCode FlagMachinesSyncedWithServer(IEnumerable<Guid> machineIds)
    {
        try
        {
            Log.Verbose("CyretixRepository.FlagMachinesSyncedWithServer was called. MachineIds: {@MachineIds}", machineIds);
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // The query is lazy; the foreach below runs it and tracks the rows it returns, so the
            // flag changes are written by the single SaveChanges that follows.
            var machines = dbContext.Machines.Where(m => machineIds.Contains(m.MachineId));
            foreach (var machine in machines)
            {
                machine.IsSyncedWithServer = true;
            }

            dbContext.SaveChanges();
            return MitevexStatusCode.SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e, "Failed to save one or more machine in-sync flags to the database.");
            return MitevexStatusCode.DATABASE_ERROR;
        }
    }

    /// <summary>
    /// Stores a machine's last sync time and marks that time out of sync with the server when it
    /// changed. Returns NOT_INITIALIZED before any database work, NOT_FOUND for an unknown machine,
    /// and NO_CONTENT when the stored time already matched.
    /// </summary>
    public MitevexStatusCode SetMachineSyncTime(MachineSyncTimeDto machineSyncTime)
    {
        try
        {
            Log.Verbose("CyretixRepository.SetMachineSyncTime was called. MachineSyncTime: {@MachineSyncTime}", machineSyncTime);
            if (Config.MachineId == null)
            {
                Log.Error("This instance of CYRETIX is not initialized. The machine sync time cannot be stored.");
                return MitevexStatusCode.NOT_INITIALIZED;
            }

            // This is computed up front and used only at the end, to decide whether to reload the
            // cache.
            var isSelf = machineSyncTime.MachineId == Config.MachineId.Value;
            
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
            
            var dbo = dbContext.Machines.TryGetEntity(dbo => dbo.MachineId == machineSyncTime.MachineId, out var found) ?? new MachineInformation();
            if (!found)
            {
                Log.Error("The specified machine does not exist in the database. MachineId: {MachineId}", machineSyncTime.MachineId);
                return MitevexStatusCode.NOT_FOUND;
            }
            
            // Setting the same time as before writes no row, which makes saveStatus false below
            // and leaves the sync-time flag untouched.
            dbo.LastSyncDateTimeUtc = machineSyncTime.LastSyncDateTimeUtc;

            using var transaction = dbContext.Database.BeginTransaction();

            bool saveStatus;
            try
            {
                saveStatus = dbContext.SaveChanges() > 0;
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to set the machine sync time. MachineInfo: {@MachineInfo}, MachineSyncTime: {@MachineSyncTime}", dbo.ToDto(), machineSyncTime);
                return MitevexStatusCode.DATABASE_ERROR;
            }

            // As in UpsertMachineInformation, the out-of-sync flag goes into a second save inside
            // the same transaction, and only when the first save changed a row.
            if (saveStatus)
            {
                dbo.IsSyncTimeSyncedWithServer = false;
                try
                {
                    dbContext.SaveChanges();
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occurred while attempting to mark a machine sync time as out-of-sync with the server. MachineInfo: {@MachineInfo}", dbo.ToDto());
                    return MitevexStatusCode.DATABASE_ERROR;
                }
            }
            
            transaction.Commit();
            
            if (!saveStatus)
            {
                return MitevexStatusCode.NO_CONTENT;
            }
            
            // If the machine information is of this machine, reload the cached configuration properties.
            if (isSelf)
            {
                // The reload is done only for this machine; the status is SUCCESS either way.
                ReloadCachedDatabaseProperties(null, dbo, null);
            }
            
            return MitevexStatusCode.SUCCESS;
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to set the machine sync time.  MachineSyncTime: {@MachineSyncTime}", machineSyncTime);
            return MitevexStatusCode.UNKNOWN_ERROR;
        }
    }
    
    /// <summary>
    /// Returns sync times still to be sent: rows for other machines whose sync-time flag is false
    /// and whose time is not null. This machine's own row is always excluded by the filter. Returns
    /// NOT_INITIALIZED when no machine id is configured, because the filter needs
    /// Config.MachineId.Value.
    /// </summary>
    public (IEnumerable<MachineSyncTimeDto>?, MitevexStatusCode) GetOutOfSyncMachineSyncTimes()
    {
        try
        {
            Log.Verbose("CyretixRepository.GetOutOfSyncMachineSyncTimes was called.");
            if (Config.MachineId == null)
            {
                Log.Error("This instance of CYRETIX is not initialized. The machine sync time cannot be stored.");
                return (null, MitevexStatusCode.NOT_INITIALIZED);
            }
            
            using var scope = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var outOfSyncInfo = dbContext.Machines
                .Where(m => m.MachineId != Config.MachineId.Value &&
                            m.IsSyncTimeSyncedWithServer == false &&
                            m.LastSyncDateTimeUtc != null);
            // ToSyncTimeDto maps the filtered rows to sync-time DTOs rather than full machine
            // DTOs.
            return (outOfSyncInfo.ToList().ToSyncTimeDto(), MitevexStatusCode.SUCCESS);
        }
        catch (Exception e)
        {
            Log.Error(e, "An error occurred while attempting to get MachineSyncTimes that are out of sync with the server.");
            return (null, MitevexStatusCode.UNKNOWN_ERROR);
        }
    }
}
