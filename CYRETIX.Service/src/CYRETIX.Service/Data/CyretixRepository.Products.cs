/*
 * Records machine sync state and manages product and product-family rows, turning every outcome
 * into a MitevexStatusCode instead of throwing. Each public method opens its own DI scope and
 * CyretixDbContext, so calls share no change tracker; save failures usually map to
 * StatusDatabaseUpdateError and other exceptions to StatusGenericError. UpsertProduct upserts the
 * family first under _upsertLock, then the product, and then removes the placeholder family once
 * no product refers to it. GetProductOrStub creates that placeholder family, with Id
 * Int32.MaxValue, so that SetProductLocalVersion can store a version for a product that does not
 * exist yet. ResetProducts clears install package and license data before it deletes every
 * product-related table.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using CYRETIX.Service.Data.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System.IO.Hashing;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;

namespace CYRETIX.Service.Data {

    /// <summary>
    /// Provides methods for performing basic CRUD operations on an CYRETIX repository.
    /// </summary>
    public partial class CyretixRepository : Interfaces.ICyretixRepository {

        #region Machine Synchronization

        /// <inheritdoc />
        public MitevexStatusCode ReportMachineSynced(Guid machineId) {
            // The outer try catches failures outside the save, such as scope creation or the
            // lookup, and reports them as StatusGenericError.
            try {
                Log.Verbose("CyretixRepository.ReportMachineSynced was called. MachineId: {MachineId}", machineId);
                using(var scope = _provider.CreateScope()) {
                    // A fresh scope per call gives this context its own change tracker, and both
                    // are disposed when the call returns.
                    using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                    // Get the requested row
                    var entity = db.Machines.TryGetEntity(m => m.MachineId == machineId, out bool found);
                    // An unknown machine id returns StatusEntityNotFound without writing anything.
                    if(!found) {
                        Log.Error("The requested machine information record does not exist in the database. MachineId: {MachineId}", machineId);
                        return MitevexStatusCode.StatusEntityNotFound;
                    }
                    // Protect against a WAN attack by ensuring that the given machine is
                    // a direct child of the current machine by comparing CyretixParentMachineId
                    // with Config.MachineId. If CyretixParentMachineId is null the check is
                    // skipped.
                    if(entity.CyretixParentMachineId is not null) {
                        // Only a machine whose recorded parent equals this machine's id is
                        // updated; any other parent returns StatusForbidden before the timestamp
                        // changes.
                        if(entity.CyretixParentMachineId != Config.MachineId.Value) {
                            // Only the id, name and parent id are logged, not the whole entity.
                            Log.Error("The given machine is not an immediate child of the current machine. Machine: {@Machine}", new { entity.MachineId, entity.SystemName, entity.CyretixParentMachineId });
                            return MitevexStatusCode.StatusForbidden;
                        }
                    }
                    // Update row and save changes. Updating IsSyncTimeSyncedWithServer is
                    // important to ensure that the machine doesn't report the wrong
                    // synchronization time as well.
                    entity.LastSyncDateTimeUtc = DateTime.UtcNow;
                    // FlagMachineSyncTimesSyncedWithServer sets this flag back to true once the
                    // new timestamp has been acknowledged.
                    entity.IsSyncTimeSyncedWithServer = false;
                    // The inner try separates a failed save (StatusDatabaseUpdateError) from the
                    // earlier failures (StatusGenericError).
                    try {
                        db.SaveChanges();
                    }
                    catch(Exception e) {
                        Log.Error(e, "An error occurred while attempting to report that a machine has synced. MachineId: {MachineId}", machineId);
                        return MitevexStatusCode.StatusDatabaseUpdateError;
                    }
                }
                // This point is reached only when the machine passed both checks and the save
                // succeeded.
                return MitevexStatusCode.StatusSuccess;
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to report that a machine has synced. MachineId: {MachineId}", machineId);
                return MitevexStatusCode.StatusGenericError;
            }
        }
        /// <inheritdoc />
        public MitevexStatusCode FlagMachineSyncTimesSyncedWithServer(IEnumerable<Guid> machineIds) {
            try {
                Log.Verbose("CyretixRepository.FlagMachineSyncTimesSyncedWithServer was called. MachineIds: {@MachineIds}", machineIds);
                using(var scope = _provider.CreateScope()) {
                    using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                    // Ids with no matching row are ignored, and duplicate ids change nothing. An
                    // empty sequence updates no rows and still returns StatusSuccess.
                    var machineQuery = db.Machines.Where(m => machineIds.Contains(m.MachineId));
                    // Enumerating the query loads and tracks each machine, so the flag assignments
                    // below are detected by SaveChanges.
                    foreach(var machine in machineQuery) {
                        machine.IsSyncTimeSyncedWithServer = true;
                    }
                    // One SaveChanges writes all flags together, so a failure leaves none of them
                    // saved.
                    db.SaveChanges();
                    return MitevexStatusCode.StatusSuccess;
                }
            }
            catch(Exception e) {
                // Unlike the other methods, this one reports any exception, including query
                // failures, as StatusDatabaseUpdateError.
                Log.Error(e, "Failed to save one or more machine sync time in-sync flags to the database.");
                return MitevexStatusCode.StatusDatabaseUpdateError;
            }
        }
        #endregion








        #region Product Data Management

        /// <inheritdoc />
        public MitevexStatusCode UpsertProductFamily(ProductFamilyDto productFamilyDto) {
            try {
                Log.Verbose("CyretixRepository.UpsertProductFamily was called. ProductFamily: {@ProductFamily}", productFamilyDto);
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the product family
                var family = db.ProductFamilies.TryGetEntity(dbo => dbo.Id == productFamilyDto.ProductFamilyId, out bool found) ?? new();
                // The fields are overwritten whether the row was found or not. Example: DTO id 7
                // with no row creates an entity with Id 7; if row 7 exists, its name and
                // description are replaced.
                family.Id = productFamilyDto.ProductFamilyId;
                family.Name = productFamilyDto.Name;
                family.Description = productFamilyDto.Description;
                // If the product family was not found, add it to the database
                if(!found) {
                    // A found entity is already tracked, so only a new one needs Add before
                    // SaveChanges.
                    db.ProductFamilies.Add(family);
                }
                // Save changes
                try {
                    db.SaveChanges();
                }
                catch(Exception e) {
                    // The entity's values are logged, which show what the failed save tried to
                    // write.
                    Log.Error(e, "An error occurred while attempting to insert a DBO into the database. ProductFamily: {@ProductFamily}", family.ToDto());
                    return MitevexStatusCode.StatusDatabaseUpdateError;
                }
                return MitevexStatusCode.StatusSuccess;
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to upsert a ProductFamily: {@ProductFamily}", productFamilyDto);
                return MitevexStatusCode.StatusGenericError;
            }
        }
        /// <inheritdoc />
        public (ProductFamilyDto? productFamilyDto, MitevexStatusCode statusCode) GetProductFamily(int productId) {
            try {
                Log.Verbose("CyretixRepository.GetProductFamily was called. ProductId: {ProductId}", productId);
                using var scope = _provider.CreateScope();
                // GetProduct opens its own context for the lookup below.
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the product
                var (product, productGetStatus) = GetProduct(productId);
                // The status from GetProduct, such as StatusEntityNotFound, is returned unchanged
                // to the caller.
                if(productGetStatus.IsErrorCode()) {
                    Log.Error("An error occurred while attempting to get the connected product. Status: {Status}", productGetStatus);
                    return (null, productGetStatus);
                }
                // Return the product family
                return (product!.ProductFamily, MitevexStatusCode.StatusSuccess);
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to get a product.");
                return (null, MitevexStatusCode.StatusGenericError);
            }
        }


        /// <inheritdoc />
        public MitevexStatusCode UpsertProduct(ProductDto productDto) {
            try {
                Log.Verbose("CyretixRepository.UpsertProduct was called. Product: {@Product}", productDto);
                // The lock is held for the whole method, family upsert included. Two callers with
                // the same product therefore cannot both find it missing and both insert it.
                using var upsertLockScope = _upsertLock.EnterScope(); // concurrent downloads upsert the same family and product
                // Get the product family the product belongs to
                var familyUpsertStatus = UpsertProductFamily(productDto.ProductFamily);
                // A family failure stops the call before the product is touched. A family that
                // saved stays saved even if the product save later fails, because the two saves
                // use separate contexts.
                if(familyUpsertStatus.IsErrorCode()) {
                    Log.Error("An error occurred while attempting to upsert the connected ProductFamily: {@ProductFamily}, Status: {Status}", productDto.ProductFamily, familyUpsertStatus);
                    return familyUpsertStatus;
                }
                // Create the database context
                using var scope = _provider.CreateScope();
                // This context is created after the family upsert has committed, so the product's
                // family row already exists when the product is saved.
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the product
                var product = db.Products
                    .Include(p => p.ProductFamily)
                    .Include(p => p.ProductVersion)
                    .TryGetEntity(dbo => {
                        return dbo.Id == productDto.ProductId;
                    }, out bool found) ?? new();
                product.Id = productDto.ProductId;
                // The product is linked by foreign key id. A stub that belonged to the placeholder
                // family is moved here to its real family, which is how the placeholder becomes
                // empty.
                product.ProductFamilyId = productDto.ProductFamily.ProductFamilyId;
                product.Name = productDto.Name;
                product.Description = productDto.Description;
                product.ProductInfoUrl = productDto.ProductInfoUrl;
                product.Status = (byte)productDto.Status;
                product.IsManageable = productDto.IsManageable;
                // If the product was not found, add it to the database
                if(!found) {
                    // A found product is already tracked, so only a new one is added.
                    db.Products.Add(product);
                }
                // Save changes
                try {
                    db.SaveChanges();
                }
                catch(Exception e) {
                    Log.Error(e, "An error occurred while attempting to insert a DBO into the database. Product: {@Product}", product.ToDto());
                    return MitevexStatusCode.StatusDatabaseUpdateError;
                }
                // Clean up the placeholder product family if required
                var placeholderFamily = db.ProductFamilies
                        .Include(f => f.Products)
                        .TryGetEntity(f => f.Id == Int32.MaxValue, out found) ?? new();
                // The ?? new() object is never removed, because found is false in that case.
                // Example: a stub for product 42 is created, then UpsertProduct(42) moves it to
                // family 3; the placeholder now has 0 products and is deleted. If another stub
                // remains, the placeholder is kept.
                if(found && placeholderFamily.Products.Count == 0) {
                    db.ProductFamilies.Remove(placeholderFamily);
                    try {
                        db.SaveChanges();
                    }
                    catch(Exception e) {
                        Log.Error(e, "An error occurred while attempting to remove the placeholder product family from the database. ProductFamily: {@ProductFamily}", placeholderFamily.ToDto());
                        // The product is already saved at this point, so this status means the
                        // upsert committed but the placeholder family remained.
                        return MitevexStatusCode.StatusDatabaseUpdateError;
                    }
                }
                return MitevexStatusCode.StatusSuccess;
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to upsert a Product: {@Product}", productDto);
                return MitevexStatusCode.StatusGenericError;
            }
        }
        /// <summary>
        /// Gets a product with the specified <paramref name="productId"/> from the database context.
        /// If the product is not found a stub will be created for the product.
        /// </summary>
        /// <param name="db">
        /// The database context to read and write from and to.
        /// </param>
        /// <param name="productId">
        /// The ID of the product get.
        /// </param>
        /// <returns>
        /// A <see cref="ValueTuple{T1, T2}"/> of the product and the operation's completion status. If product is not found
        /// it will still be created as a stub. If none of the anticipated errors occur during the execution of the method
        /// it will always return <see cref="MitevexStatusCode.StatusSuccess"/>.
        /// </returns>
        private (Tables.Product? Product, MitevexStatusCode Status) GetProductOrStub(CyretixDbContext db, int productId) {
            // The method works in the caller's context and does not catch query exceptions, so
            // these reach the caller's own catch.
            Log.Verbose("CyretixRepository.GetProductOrStub was called. ProductId: {@ProductId}", productId);
            // Get the product
            var product = db.Products
                .Include(p => p.ProductFamily)
                .TryGetEntity(p => p.Id == productId, out bool found);
            // If the product could not be found create the product as a stub
            if(found) {
                // An existing product is returned tracked, with its family loaded.
                return (product, MitevexStatusCode.StatusSuccess);
            }
            else {
                Log.Verbose("The product with ID {ProductId} does not exist. A stub will be created.", productId);
            }
            // Every stub shares one placeholder family with Id Int32.MaxValue, which is reused if
            // it exists and created otherwise.
            var productFamily = db.ProductFamilies.TryGetEntity(f => f.Id == Int32.MaxValue, out found) ?? new();
            if(!found) {
                productFamily.Id = Int32.MaxValue;
                productFamily.Name = "Placeholder";
                productFamily.Description = "Placeholder Product Family";
                db.ProductFamilies.Add(productFamily);
            }
            // The stub is Deprecated and not manageable. It is attached to the placeholder through
            // the navigation property, so a newly created family is inserted along with it.
            var productDboStub = new Tables.Product() {
                Id = productId,
                Name = "Stub",
                Description = String.Empty,
                ProductInfoUrl = String.Empty,
                Status = (byte)ProductStatus.Deprecated,
                IsManageable = false,
                ProductFamily = productFamily
            };
            db.Products.Add(productDboStub);
            try {
                // One SaveChanges inserts the placeholder family, if it is new, and the stub
                // together.
                db.SaveChanges();
            }
            catch(Exception stubInsertException) {
                Log.Error(stubInsertException, "An error occurred while attempting to insert a product stub into the database. Product: {@Product}", productDboStub.ToDto());
                // On failure the product is null, so callers must check the status before using
                // it.
                return (null, MitevexStatusCode.StatusDatabaseUpdateError);
            }
            // The stub is returned tracked by the caller's context, which that caller goes on to
            // use.
            return (productDboStub, MitevexStatusCode.StatusSuccess);
        }


        /// <inheritdoc />
        public MitevexStatusCode SetProductLocalVersion(int productId, Version version) {
            try {
                Log.Verbose("CyretixRepository.SetProductLocalVersion was called. ProductId: {ProductId}, Version: {Version}", productId, version);
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the product or create it as a stub (the product version refers to it)
                var (product, productGetStatus) = GetProductOrStub(db, productId);
                if(productGetStatus.IsErrorCode()) {
                    // No log entry is written here, because GetProductOrStub has already logged
                    // the failure.
                    return productGetStatus;
                }
                // Get or create the product version information for the product
                var versionDbo = db.ProductVersions.TryGetEntity(dbo => dbo.Id == productId, out bool found) ?? new();
                // Product and version are one-to-one, because the version row's Id is the product
                // id.
                versionDbo.Id = productId;
                versionDbo.InstalledVersion = version;
                // A new installed version also replaces the history version, so both hold the same
                // value after this call.
                versionDbo.HistoryVersion = version;
                // If the product version was not found, add it to the database
                if(!found) {
                    db.ProductVersions.Add(versionDbo);
                }
                // Save version information changes
                try {
                    // This save commits the version, including an inserted stub's family and
                    // product if they were new.
                    db.SaveChanges();
                }
                catch(Exception dbInsertExc) {
                    Log.Error(dbInsertExc, "An error occurred while attempting to insert a DBO into the database. ProductVersion: {@ProductVersion}", new { versionDbo.Id, versionDbo.InstalledVersion });
                    return MitevexStatusCode.StatusDatabaseUpdateError;
                }
                // The same context is passed on, and its status becomes the result. The version is
                // already saved even if this report fails.
                return ReportInstallationSucceeded(db, productId, version);
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to update the installed version of a product. ProductId: {ProductId}, Version: {Version}", productId, version);
                return MitevexStatusCode.StatusGenericError;
            }
        }
        /// <inheritdoc />
        public (ProductDto? productDto, MitevexStatusCode statusCode) GetProduct(int productId) {
            try {
                Log.Verbose("CyretixRepository.GetProduct was called. ProductId: {ProductId}", productId);
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the product
                var product = db.Products
                    .Include(p => p.ProductFamily)
                    .Include(p => p.ProductVersion)
                    .TryGetEntity(p => p.Id == productId, out bool found);
                // If the product could not be found return an error
                if(!found) {
                    Log.Error("The specified product does not exist in the database. ProductId: {ProductId}", productId);
                    // A missing product is an error here, unlike GetProductOrStub, and nothing is
                    // created.
                    return (null, MitevexStatusCode.StatusEntityNotFound);
                }
                // The family and version were loaded by the Includes, so ToDto maps them without
                // further queries.
                var productDto = product!.ToDto();

                // Return the product
                return (productDto, MitevexStatusCode.StatusSuccess);
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to get a product.");
                return (null, MitevexStatusCode.StatusGenericError);
            }
        }
        /// <inheritdoc />
        public (IEnumerable<ProductDto>? productDtos, MitevexStatusCode statusCode) GetAllProducts() {
            try {
                Log.Verbose("CyretixRepository.GetAllProducts was called.");
                using var scope = _provider.CreateScope();
                // The products are loaded with ToList before ToDto, so the mapping runs in memory;
                // an empty table returns an empty sequence with StatusSuccess.
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Get the products
                var products = db.Products
                    .Include(p => p.ProductFamily)
                    .Include(p => p.ProductVersion)
                    .ToList()
                    .ToDto();
                // Return the products
                return (products, MitevexStatusCode.StatusSuccess);
            }
            catch(Exception e) {
                Log.Error(e, "An error occurred while attempting to get a list of products.");
                return (null, MitevexStatusCode.StatusGenericError);
            }
        }
        /// <inheritdoc />
        public MitevexStatusCode ResetProducts() {
            try {
                Log.Verbose("CyretixRepository.ResetProducts was called.");
                // Reset install package cache
                var resetStatus = ResetInstallPackageInformation();
                // A package-cache reset failure stops the call before licenses or product tables
                // are touched.
                if(resetStatus.IsErrorCode()) {
                    return resetStatus;
                }
                // Reset the product licenses
                resetStatus = ResetProductLicenses();
                // A license reset failure is returned, but the install package reset that already
                // succeeded is not undone.
                if(resetStatus.IsErrorCode()) {
                    return resetStatus;
                }
                // Create a database context
                using var scope = _provider.CreateScope();
                using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
                // Remove application data
                db.ProductApplicationData.RemoveRange(db.ProductApplicationData);
                // Remove product management rules
                db.ManagementRules.RemoveRange(db.ManagementRules);
                // Remove product licensing extensions
                db.LicenseValidationMaps.RemoveRange(db.LicenseValidationMaps);
                // Each RemoveRange loads every row of its table into the tracker. The removals are
                // queued with dependent tables before Products and ProductFamilies.
                db.ProductLicenseExtensions.RemoveRange(db.ProductLicenseExtensions);
                // Remove product version records
                db.ProductVersions.RemoveRange(db.ProductVersions);
                // Remove product records
                db.Products.RemoveRange(db.Products);
                // Remove product family records
                db.ProductFamilies.RemoveRange(db.ProductFamilies);
                // Save the changes
                try {
                    // All queued removals are applied in this one SaveChanges.
                    db.SaveChanges();
                }
                catch(Exception e) {
                    Log.Error(e, "An error occurred while attempting to delete all Product, ProductFamily, and ProductApplicationData records from the database.");
                    // The product tables are left intact in this case, although the package and
                    // license resets had already reported success.
                    return MitevexStatusCode.StatusDatabaseUpdateError;
                }
                return MitevexStatusCode.StatusSuccess;
            }
            catch(Exception e) {
                // Exceptions from the context or the queries end up here and are reported as
                // StatusGenericError.
                Log.Error(e, "An error occurred while attempting to reset the products and related entities.");
                return MitevexStatusCode.StatusGenericError;
            }
        }
        #endregion
    }
}
