/*
 * Keeps two kinds of local records through scoped database contexts. It prunes this machine's
 * synced product application reports down to the newest one per product. It also mirrors a
 * supplied set of product licenses, with their attributes and features, into the local tables, and
 * reads them back as DTOs. Each public method creates its own service scope and context, so no
 * tracked entities carry over between calls. Exceptions inside each method are logged and turned
 * into a MitevexStatusCode rather than rethrown.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Service.Data.Extensions;
using CYRETIX.Service.Data.Tables;
using CYRETIX.Service.Data.Tables.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using Attribute = CYRETIX.Service.Data.Tables.Licensing.Attribute;

namespace CYRETIX.Service.Data
{
    public partial class CyretixRepository
    {
        /// <summary>
        /// Deletes all ProductApplicationData records with the same machineId and productId except for the one with
        /// the most recent ReportDateTimeUtc (per machine-product) if the record has been synchronized with the server (IsSyncedWithServer = true).
        /// </summary>
        /// <remarks>
        /// This method groups the current machine's records by product ID, orders them by ReportDateTimeUtc, 
        /// and takes the first (most recent) record in each group to keep. All other synced records are removed.
        /// </remarks>
        public MitevexStatusCode DeleteOldProductAppData()
        {
            try
            {
                Log.Verbose($"{nameof(CyretixRepository)}.{nameof(DeleteOldProductAppData)} was called.");

                // The machine filter below depends on Config.MachineId, so an uninitialized
                // instance stops here with ErrorNullCyretixConfiguration before any database work.
                if (!IsInitialized)
                {
                    Log.Error("This instance of CYRETIX must be initialized before local app data records can be queried (based on Machine ID).");
                    return MitevexStatusCode.ErrorNullCyretixConfiguration;
                }

                // A fresh scope yields a context owned by this call; both queries below run on it,
                // and disposing the scope ends it.
                using var scope = _provider.CreateScope();
                // The first query keeps, for each ProductId on this machine, the record with the
                // latest ReportDateTimeUtc, synced or not. The second selects this machine's
                // synced records and, after AsEnumerable, drops in memory those equal to a kept
                // record. If a product's newest record is unsynced, every synced record of that
                // product goes: synced reports at 1:00 and 2:00 plus an unsynced one at 3:00 leave
                // only 3:00.
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Get all the records grouped by machine and product ID and only take the latest entry
                var productAppData = db.ProductApplicationData.Include(pad => pad.MachineInformation)
                                                              .Include(pad => pad.Product)
                                                              .ThenInclude(p => p.ProductFamily)
                                                              .Include(pad => pad.Product)
                                                              .ThenInclude(p => p.ProductVersion)
                                                              .Where(pad => pad.MachineInformation.MachineId == Config.MachineId)
                                                              .GroupBy(pad => pad.ProductId).Select(g => g.OrderByDescending(pad => pad.ReportDateTimeUtc).First()).ToList();

                // Get only the synced records, excluding the latest synced records
                var recordsToDelete = db.ProductApplicationData.Include(pad => pad.MachineInformation)
                                                               .Include(pad => pad.Product)
                                                               .ThenInclude(p => p.ProductFamily)
                                                               .Include(pad => pad.Product)
                                                               .ThenInclude(p => p.ProductVersion)
                                                               .Where(pad => pad.IsSyncedWithServer && pad.MachineInformation.MachineId == Config.MachineId)
                                                               .AsEnumerable()
                                                               .Except(productAppData);

                // Remove our old records
                db.ProductApplicationData.RemoveRange(recordsToDelete);

                // recordsToDelete is a deferred sequence, so RemoveRange and the ToDto call in the
                // catch each enumerate it again rather than sharing one list.
                try
                {
                    // RemoveRange only marks the rows; they are deleted here, and by default
                    // SaveChanges applies its changes in one transaction, so a failure removes
                    // none of them.
                    db.SaveChanges();
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to delete old (synced non-latest) ProductAppData records from the database. ProductAppData: {@ProductAppData}",
                        recordsToDelete.ToDto());
                    
                    return MitevexStatusCode.DatabaseSaveFailure; // Database save failure.
                }

                return MitevexStatusCode.Success;
            }
            catch (Exception ex)
            {
                // Reached for failures outside the save, such as the queries or scope creation,
                // which map to ExceptionThrownInRepo instead of DatabaseSaveFailure.
                Log.Error(ex, "An error occurred while attempting to delete old (synced non-latest) ProductAppData records from the database.");
                return MitevexStatusCode.ExceptionThrownInRepo; // Exception thrown
            }
        }

#region Product Licensing

        /// <summary>
        /// Inserts a provided set of product licenses.
        /// </summary>
        public MitevexStatusCode SetProductLicenses(IEnumerable<ProductLicenseDto> productLicenseDtos)
        {
            // Treats productLicenseDtos as the full desired set: a stored license whose (EntityId,
            // ProductId) key is absent from it is deleted, and the other keys are updated or
            // inserted. For incoming (A,1),(A,2) and stored (A,2),(B,3), the loop inserts (A,1),
            // rewrites (A,2) and deletes (B,3).
            try
            {
                Log.Verbose($"{nameof(CyretixRepository)}.{nameof(SetProductLicenses)} was called. ProductLicenses: {{@ProductLicenses}}", productLicenseDtos);

                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Each key's changes are saved separately inside this one transaction. An early
                // return skips Commit, and disposing the uncommitted transaction rolls back the
                // keys already saved, so the call applies all keys or none.
                using var transaction = db.Database.BeginTransaction();

                // Keys from the incoming DTOs and from every stored license are merged and
                // de-duplicated, so each key is visited once whether it is new, kept or stale.
                var licenseKeys = new List<(Guid, int)>();
                licenseKeys.AddRange(productLicenseDtos.Select(pl => (pl.EntityId, pl.ProductId)));
                licenseKeys.AddRange(db.ProductLicenses.Select(pl => new Tuple<Guid, int>(pl.EntityId, pl.ProductId).ToValueTuple()));

                foreach (var (entityId, productId) in licenseKeys.Distinct())
                {
                    // As used below, isNew is true when the key appears in the incoming set. A
                    // false value means the key came only from the database, and the license will
                    // be removed.
                    var productLicenseDto = productLicenseDtos.TryGetEntity(pl => pl.EntityId == entityId && pl.ProductId == productId, out var isNew);

                    // The stored license is loaded with its attribute and feature links so they
                    // can be compared or removed with it. A new ProductLicense stands in when the
                    // key is not stored, and isExisting tells the two apart.
                    var productLicense = db.ProductLicenses
                        .Include(pl => pl.ProductLicenseAttributes)
                        .ThenInclude(pla => pla.Attribute)
                        .Include(pl => pl.ProductFeatures)
                        .ThenInclude(plf => plf.Feature)
                        .TryGetEntity(pl => pl.EntityId == entityId && pl.ProductId == productId, out var isExisting) ?? new ProductLicense();

                    if (!isNew)
                    {
                        // The license's feature and attribute link rows are removed in the same
                        // save as the license itself.
                        db.ProductFeatures.RemoveRange(productLicense.ProductFeatures);
                        db.ProductLicenseAttributes.RemoveRange(productLicense.ProductLicenseAttributes);
                        db.ProductLicenses.Remove(productLicense);
                    }
                    else
                    {
                        // Every scalar field is overwritten from the DTO, for new and stored
                        // licenses alike, and only a license that was not found is added to the
                        // context.
                        productLicense.EntityId = productLicenseDto.EntityId;
                        productLicense.ProductId = productLicenseDto.ProductId;
                        productLicense.EntityName = productLicenseDto.EntityName;
                        productLicense.ProductName = productLicenseDto.ProductName;
                        productLicense.SupportPlanId = productLicenseDto.SupportPlanId;
                        productLicense.SupportPlanName = productLicenseDto.SupportPlanName;
                        productLicense.SupportPlanExpiration = productLicenseDto.SupportPlanExpiration;
                        productLicense.ExtensionExpiration = productLicenseDto.ExtensionExpiration;
                        productLicense.PrimarySupportPersonId = productLicenseDto.PrimarySupportPersonId;
                        productLicense.PrimarySupportPersonName = productLicenseDto.PrimarySupportPersonName;
                        productLicense.InitialInstallDate = productLicenseDto.InitialInstallDate;
                        productLicense.InstalledByEntityId = productLicenseDto.InstalledByEntityId;
                        productLicense.InstalledByEntityName = productLicenseDto.InstalledByEntityName;
                        productLicense.SoftwareVersion = productLicenseDto.SoftwareVersion;
                        productLicense.RefreshDateTimeUtc = productLicenseDto.RefreshDateTimeUtc;

                        if (!isExisting)
                            db.ProductLicenses.Add(productLicense);

                        // Attributes
                        var attributes = new List<Attribute>();

                        // Attribute rows are lookup rows keyed by Id. An existing one has its Name
                        // overwritten and a missing one is created. The resulting entities are
                        // collected for the link step below. A row created for one key is saved
                        // before the next key, so a later license naming the same Id finds it.
                        foreach (var plaDto in productLicenseDto.Attributes)
                        {
                            var attribute = db.Attributes.TryGetEntity(a => a.Id == plaDto.Id, out var exists) ?? new Attribute();

                            attribute.Id = plaDto.Id;
                            attribute.Name = plaDto.Name;

                            if (!exists)
                                db.Attributes.Add(attribute);

                            attributes.Add(attribute);
                        }

                        // Features
                        var features = new List<Feature>();

                        // Features follow the same find-or-create rule by Id as attributes.
                        foreach (var pfDto in productLicenseDto.Features)
                        {
                            var feature = db.Features.TryGetEntity(f => f.Id == pfDto.Id, out var exists) ?? new Feature();

                            feature.Id = pfDto.Id;
                            feature.Name = pfDto.Name;

                            if (!exists)
                                db.Features.Add(feature);

                            features.Add(feature);
                        }

                        // Attribute relations
                        var keys = new List<int>();
                        // Link keys are the union of attribute Ids already linked to the license
                        // and those in the DTO. An Id found only in the old links is removed, and
                        // an Id in the DTO gets its link created or its Value updated. With old
                        // links 1,2 and DTO attributes 2,3, link 1 is removed, 2 is updated and 3
                        // is added.
                        keys.AddRange(productLicense.ProductLicenseAttributes.Select(pla => pla.AttributeId));
                        keys.AddRange(productLicenseDto.Attributes.Select(pla => pla.Id));

                        foreach (var attributeId in keys.Distinct())
                        {
                            var plaDto = productLicenseDto.Attributes.TryGetEntity(pla => pla.Id == attributeId, out var add);

                            var prodLicenseAttr = productLicense.ProductLicenseAttributes.TryGetEntity(pla => pla.AttributeId == attributeId, out var exists) ?? new ProductLicenseAttribute();

                            if (!add)
                            {
                                db.ProductLicenseAttributes.Remove(prodLicenseAttr);

                                continue;
                            }

                            prodLicenseAttr.ProductLicense = productLicense;
                            // Single expects exactly one entry for this Id in attributes, which
                            // was filled from the same DTO list. plaDto is non-null on the next
                            // line because add was true.
                            prodLicenseAttr.Attribute = attributes.Single(pa => pa.Id == attributeId);
                            prodLicenseAttr.Value = plaDto!.Value;

                            if (!exists)
                                db.ProductLicenseAttributes.Add(prodLicenseAttr);
                        }

                        // Feature relations
                        keys = new List<int>();
                        // Feature links use the same add, update or remove rule, copying
                        // StartDate, ThirdPartyId and RenewalDate onto each kept or new link.
                        keys.AddRange(productLicense.ProductFeatures.Select(plf => plf.FeatureId));
                        keys.AddRange(productLicenseDto.Features.Select(plf => plf.Id));

                        foreach (var featureId in keys.Distinct())
                        {
                            var plaDto = productLicenseDto.Features.TryGetEntity(pla => pla.Id == featureId, out var add);

                            var prodLicenseFeature = productLicense.ProductFeatures.TryGetEntity(pla => pla.FeatureId == featureId, out var exists) ?? new ProductFeature();

                            if (!add)
                            {
                                db.ProductFeatures.Remove(prodLicenseFeature);

                                continue;
                            }

                            prodLicenseFeature.ProductLicense = productLicense;
                            prodLicenseFeature.Feature = features.Single(pf => pf.Id == featureId);
                            prodLicenseFeature.StartDate = plaDto!.StartDate;
                            prodLicenseFeature.ThirdPartyId = plaDto!.ThirdPartyId;
                            prodLicenseFeature.RenewalDate = plaDto!.RenewalDate;

                            if (!exists)
                                db.ProductFeatures.Add(prodLicenseFeature);
                        }
                    }

                    try
                    {
                        // Saving after each key writes its rows within the open transaction, so
                        // the Attributes and Features lookups for later keys see rows created for
                        // earlier ones.
                        db.SaveChanges();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "An error occurred while attempting to insert a DBO into the database.");
                        return MitevexStatusCode.DatabaseSaveFailure; // Database save failure.
                    }

                }

                // Only reached when every key saved, making all the per-key saves permanent
                // together.
                transaction.Commit();

                return MitevexStatusCode.Success;
            }
            catch (Exception ex)
            {
                // Exceptions outside SaveChanges, such as from the queries or from Single, land
                // here, and the transaction is likewise left uncommitted.
                Log.Error(ex, "An error occurred while attempting to set the product licenses.");

                return MitevexStatusCode.ExceptionThrownInRepo; // Exception thrown
            }
        }

        /// <summary>
        /// Reads every stored license with its attribute and feature links. The query is
        /// materialized with ToList before conversion, while the scope that owns the context is
        /// still open. On any exception the licenses are null and the code is
        /// ExceptionThrownInRepo.
        /// </summary>
        public (IEnumerable<ProductLicenseDto>?, MitevexStatusCode) GetProductLicenses()
        {
            try
            {
                Log.Verbose($"{nameof(CyretixRepository)}.{nameof(GetProductLicenses)} was called.");

                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                var licenses = db.ProductLicenses
                    .Include(pl => pl.ProductLicenseAttributes)
                    .ThenInclude(pla => pla.Attribute)
                    .Include(pl => pl.ProductFeatures)
                    .ThenInclude(plf => plf.Feature)
                    .ToList().ToDto();

                return (licenses, MitevexStatusCode.Success);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to get a list of product licenses.");
                return ((IEnumerable<ProductLicenseDto>?)null, MitevexStatusCode.ExceptionThrownInRepo); // Exception thrown
            }
        }

        #endregion
    }
}
