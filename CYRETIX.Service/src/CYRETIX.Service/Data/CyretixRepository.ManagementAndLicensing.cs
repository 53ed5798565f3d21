/*
 * Reads and synchronizes product management and licensing data in the CYRETIX database, with each
 * method resolving its own CyretixDbContext from a fresh DI scope and disposing it before
 * returning. The latest-version lookup loads a product with its releases and, when asked, caps the
 * eligible releases by the highest management-rule version stored for that product, using the rule
 * reader in this file. The three setters share one pattern. They take the union of keys from the
 * incoming DTOs and the stored rows, then add, update or remove rows so the table matches the
 * input, staging every change before a single SaveChanges. Every method catches exceptions and
 * reports the outcome through MitevexStatusCode instead of throwing, and the getters return a null
 * payload on failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Service.Data.Extensions;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Tables;
using CYRETIX.Service.Data.Tables.Licensing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CYRETIX.Service.Data
{
    /// <summary>
    /// Provides methods which operate against a database to provide CRUD operations with CYRETIX data.
    /// </summary>
    public partial class CyretixRepository : ICyretixRepository
    {
        /// <summary>
        ///     Gets the latest product version of the specified product from the database.
        /// </summary>
        /// <param name="productId">A positive unique number that corresponds to a specific product in the database that CYRETIX manages.</param>
        /// <param name="applyManagementRules">True (default) to apply management rules; otherwise, false to not apply management rules.</param>
        /// <returns>
        ///     A tuple containing the latest product version that corresponds to the product specified by
        ///     <paramref name="productId" />
        ///     , and an
        ///     <see cref="MitevexStatusCode" />
        ///     indicating the outcome of the operation.
        /// </returns>
        public (ProductVersionDto?, MitevexStatusCode) GetLatestProductVersion(int productId, bool applyManagementRules = true)
        {
            try
            {
                Log.Verbose("CyretixRepository.GetLatestProductVersion was called. ProductId: {ProductId}, ApplyManagementRules: {ApplyManagementRules}", productId, applyManagementRules);

                // Each call gets its own DI scope, so the resolved context is not shared with
                // other calls. Both the scope and the context are disposed when the method
                // returns.
                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Eager-loads the family, the product version and every release with its install
                // package, that package's product and its family. This lets the release filter
                // below, which reads each release's install package version, run against loaded
                // data. TryGetEntity reports through doesProductExist whether a product with this
                // Id was found.
                var product = dbContext.Products.Include(p => p.ProductFamily).Include(p => p.ProductVersion).Include(p => p.Releases).ThenInclude(pvr => pvr.InstallPackageInformation).ThenInclude(ipi => ipi.Product).ThenInclude(p => p.ProductFamily).TryGetEntity(p => p.Id == productId, out var doesProductExist);

                if (!doesProductExist)
                {
                    Log.Error("The specified product does not exist in the database. ProductId: {ProductId}", productId);

                    return (null, MitevexStatusCode.NotFound);
                }

                // Apply the version management rule if requested.
                Version? maximumVersion = null;

                if (applyManagementRules)
                {
                    // GetManagementRules opens its own scope and context, separate from the one
                    // above, and returns every stored rule. An error code from it is passed back
                    // unchanged with no payload.
                    var getVersionManagementRulesResult = GetManagementRules();

                    var versionManagementRules = getVersionManagementRulesResult.Item1;
                    var code = getVersionManagementRulesResult.Item2;

                    if (code.IsErrorCode())
                    {
                        return (null, code);
                    }

                    // A null rule list that comes with a non-error code is treated as no rules,
                    // which leaves maximumVersion null and no cap applied.
                    versionManagementRules ??= [];

                    // Rules are matched on ProductId only, so rules stored for any ClientGlobalId
                    // take part.
                    versionManagementRules = versionManagementRules.Where(mr => mr.ProductId == productId);

                    if (versionManagementRules.Any())
                    {
                        // When several rules match, the one with the highest Version sets the cap.
                        var versionManagementRule = versionManagementRules.OrderByDescending(mr => mr.Version).First();

                        maximumVersion = versionManagementRule.Version;

                        Log.Verbose("Applying version management rule to the query: {@ManagementRule}", versionManagementRule);
                    }
                }

                // With a cap, only releases whose install package version is at or below it
                // remain. Without a cap, every release of the product is eligible.
                var releases = product.Releases.AsQueryable();

                if (maximumVersion != null)
                {
                    releases = releases.Where(release => release.InstallPackageInformation.Version <= maximumVersion);
                }

                // The latest release is chosen by ReleaseDateTimeUtc, not by version number.
                // Example: a cap of 3.1 and releases 3.0 (January), 3.2 (February) and 2.5 (March)
                // leave 3.0 and 2.5. Release 2.5 is returned because it was released last.
                var productVersionRelease = releases.OrderByDescending(dbo => dbo.ReleaseDateTimeUtc).FirstOrDefault();

                // A product with no eligible release still yields Ok, with a ProductVersionDto
                // built only from the product. This includes a product whose releases are all
                // above the cap.
                if (productVersionRelease == null)
                {
                    Log.Debug("No releases for the specified product exist in the database. ProductId: {ProductId}", productId);

                    return (new ProductVersionDto(product.ToDto()), MitevexStatusCode.Ok);
                }

                return (productVersionRelease.ToDto(), MitevexStatusCode.Ok);
            }
            catch (Exception e)
            {
                // Any exception from the query, the rule filtering or the DTO conversion is logged
                // and reported as DatabaseGetError with no payload.
                Log.Error(e, "An error occurred while attempting to get the latest product version for a product.");

                return (null, MitevexStatusCode.DatabaseGetError);
            }
        }

        /// <summary>
        /// Sets product license validation maps in the database with the specified product license validation map DTOs.
        /// </summary>
        /// <param name="licenseValidationMapDtos">Contains zero or more items to set.</param>
        /// <returns>
        ///     An <see cref="MitevexStatusCode" /> indicating the outcome of the operation.
        /// </returns>
        public MitevexStatusCode SetLicenseValidationMaps(IEnumerable<LicenseValidationMapDto>? licenseValidationMapDtos)
        {
            try
            {
                Log.Verbose("CyretixRepository.SetLicenseValidationMaps was called. LicenseValidationMaps: {@LicenseValidationMaps}", licenseValidationMapDtos);
                // The lock scope is held until the method returns. Reading the stored maps,
                // staging the changes and saving therefore happen as one unit with respect to
                // other code that enters _upsertLock.
                using var upsertLockScope = _upsertLock.EnterScope(); // concurrent product version requests store the same maps

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Product ids are gathered from both the input and the stored maps, so ids found
                // only in the database are also visited and their rows removed.
                var productIds = new List<int>();

                productIds.AddRange(licenseValidationMapDtos.Select(lvm => lvm.ProductId));
                productIds.AddRange(dbContext.LicenseValidationMaps.Select(lvm => lvm.ProductId));

                // The copy still holds duplicates; Distinct in the loop removes them.
                IEnumerable<int> uniqueProductIds = [.. productIds];

                // When neither the input nor the table has a map, nothing is staged and NoContent
                // is returned without saving.
                if (!uniqueProductIds.Any())
                {
                    return MitevexStatusCode.NoContent;
                }

                // Example: the input has maps for products 1 and 2, and the table has maps for 2
                // and 3. Product 1 is added, 2 is updated and 3 is removed.
                foreach (var productId in uniqueProductIds.Distinct())
                {
                    var licenseValidationMapDto = licenseValidationMapDtos.TryGetEntity(lvm => lvm.ProductId == productId, out var doesLicenseValidationMapDtoExist);

                    // When no stored map exists, a new entity is created so the update branch
                    // below can fill it in and add it.
                    var licenseValidationMap = dbContext.LicenseValidationMaps.TryGetEntity(lvm => lvm.ProductId == productId, out var doesLicenseValidationMapExist) ?? new LicenseValidationMap();

                    // A stored map whose product no longer appears in the input is removed. Every
                    // id comes from either the input or the table, so this branch only runs when a
                    // stored map was found.
                    if (!doesLicenseValidationMapDtoExist)
                    {
                        dbContext.LicenseValidationMaps.Remove(licenseValidationMap);
                        continue;
                    }

                    // Setting ProductId gives a newly created entity its key; for a stored row it
                    // keeps the same value.
                    licenseValidationMap.ProductId = productId;
                    licenseValidationMap.LicenseProductId = licenseValidationMapDto.LicenseProductId;
                    licenseValidationMap.LicenseFeatureId = licenseValidationMapDto.LicenseFeatureId;

                    // Only entities created above are added; stored ones are changed in place.
                    if (!doesLicenseValidationMapExist)
                    {
                        dbContext.LicenseValidationMaps.Add(licenseValidationMap);
                    }
                }

                try
                {
                    // All staged adds, updates and removals are written in one SaveChanges call. A
                    // failure here is reported as DatabaseSetError, which is distinct from the
                    // outer handler.
                    dbContext.SaveChanges();
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occurred while attempting to insert, update, or remove one or more product license validation maps from the database.");

                    return MitevexStatusCode.DatabaseSetError;
                }

                return MitevexStatusCode.Ok;
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to set the product license validation maps.");

                // Failures before saving, such as reading the stored maps, reach this handler and
                // are reported as DatabaseGetError.
                return MitevexStatusCode.DatabaseGetError;
            }
        }

        /// <summary>
        /// Gets product license validation maps from the database.
        /// </summary>
        /// <returns>
        ///     A tuple containing a list of product license validation maps, and an
        ///     <see cref="MitevexStatusCode" />
        ///     indicating the outcome of the operation.
        /// </returns>
        public (IEnumerable<LicenseValidationMapDto>?, MitevexStatusCode) GetLicenseValidationMaps()
        {
            try
            {
                Log.Verbose("CyretixRepository.GetLicenseValidationMaps was called.");

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // ToList runs the query while the context is still open, so the DTOs are produced
                // from loaded rows before the context is disposed on return.
                var licenseValidationMapDtos = dbContext.LicenseValidationMaps.ToList().ToDto();

                return (licenseValidationMapDtos, MitevexStatusCode.Ok);
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to get the product license validation maps.");

                return (null, MitevexStatusCode.DatabaseGetError);
            }
        }

        /// <summary>
        /// Sets product version management rules in the database with the specified product version management DTOs.
        /// </summary>
        /// <param name="managementRules">Contains zero or more items to set.</param>
        /// <returns>
        ///     An <see cref="MitevexStatusCode" /> indicating the outcome of the operation.
        /// </returns>
        public MitevexStatusCode SetManagementRules(IEnumerable<ProductVersionManagementDto> managementRules)
        {
            try
            {
                Log.Verbose("CyretixRepository.SetManagementRules was called. ManagementRules: {@ManagementRules}", managementRules);

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Keys are (ClientGlobalId, ProductId) pairs, so one product can have a separate
                // rule for each client. The productIds and uniqueProductIds variables hold these
                // pairs.
                var productIds = new List<(int, int)>();

                productIds.AddRange(managementRules.Select(mr => (mr.ClientGlobalId, mr.ProductId)));
                // Stored keys become value tuples of the same shape as the input keys, so Distinct
                // merges a pair that is present on both sides.
                productIds.AddRange(dbContext.ManagementRules.Select(mr => Tuple.Create(mr.ClientGlobalId, mr.ProductId).ToValueTuple()));

                IEnumerable<(int, int)> uniqueProductIds = [.. productIds];

                // NoContent is returned without saving when neither the input nor the table holds
                // a rule.
                if (!uniqueProductIds.Any())
                {
                    return MitevexStatusCode.NoContent;
                }

                // Example: the input has rules (10,1) and (10,2), and the table has (10,2) and
                // (20,1). Rule (10,1) is added, the Version of (10,2) is updated and (20,1) is
                // removed.
                foreach (var (globalId, productId) in uniqueProductIds.Distinct())
                {
                    var managementRule = managementRules.TryGetEntity(mr => mr.ClientGlobalId == globalId && mr.ProductId == productId, out var doesManagementRuleDtoExist);

                    // A missing stored rule becomes a new entity that the branch below fills in
                    // and adds.
                    var dbManagementRule = dbContext.ManagementRules.TryGetEntity(mr => mr.ClientGlobalId == globalId && mr.ProductId == productId, out var doesManagementRuleExist) ?? new ProductVersionManagement();

                    // A stored rule whose pair no longer appears in the input is removed. This
                    // branch only runs when a stored rule was found.
                    if (!doesManagementRuleDtoExist)
                    {
                        dbContext.ManagementRules.Remove(dbManagementRule);
                        continue;
                    }

                    dbManagementRule.ClientGlobalId = globalId;
                    dbManagementRule.ProductId = productId;
                    // Only Version comes from the DTO; both key fields are copied from the loop
                    // pair.
                    dbManagementRule.Version = managementRule.Version;

                    if (!doesManagementRuleExist)
                    {
                        dbContext.ManagementRules.Add(dbManagementRule);
                    }
                }

                try
                {
                    // Every staged change is written in one SaveChanges call, and a failure is
                    // reported as DatabaseSetError.
                    dbContext.SaveChanges();
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occurred while attempting to insert, update, or remove one or more product version management rules from the database.");

                    return MitevexStatusCode.DatabaseSetError;
                }

                return MitevexStatusCode.Ok;
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to set the product version management rules.");

                // Exceptions raised before saving, including reading the stored rules, are
                // reported as DatabaseGetError.
                return MitevexStatusCode.DatabaseGetError;
            }
        }

        /// <summary>
        /// Gets product version management rules from the database.
        /// </summary>
        /// <returns>
        ///     A tuple containing a list of product version management rules, and an
        ///     <see cref="MitevexStatusCode" />
        ///     indicating the outcome of the operation.
        /// </returns>
        public (IEnumerable<ProductVersionManagementDto>?, MitevexStatusCode) GetManagementRules()
        {
            try
            {
                Log.Verbose("CyretixRepository.GetManagementRules was called.");

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Returns rules for every client and product. GetLatestProductVersion relies on
                // this, filtering the full list by product itself.
                var managementRules = dbContext.ManagementRules.ToList().ToDto();

                return (managementRules, MitevexStatusCode.Ok);
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to get the product version management rules.");

                return (null, MitevexStatusCode.DatabaseGetError);
            }
        }

        /// <summary>
        /// Sets product license extensions in the database with the specified product license extension DTOs.
        /// </summary>
        /// <param name="licenseExtensions">Contains zero or more items to set.</param>
        /// <returns>
        ///     An <see cref="MitevexStatusCode" /> indicating the outcome of the operation.
        /// </returns>
        public MitevexStatusCode SetProductLicenseExtensions(IEnumerable<ProductLicenseExtensionDto> licenseExtensions)
        {
            try
            {
                Log.Verbose("CyretixRepository.SetProductLicenseExtensions was called. LicenseExtensions: {@LicenseExtensions}", licenseExtensions);

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // Keys are (ProductId, CreateDateTimeUtc) pairs, so one product can hold several
                // extensions distinguished by creation time.
                var productIds = new List<(int, DateTime)>();

                productIds.AddRange(licenseExtensions.Select(le => (le.ProductId, le.CreateDateTimeUtc)));
                productIds.AddRange(dbContext.ProductLicenseExtensions.Select(le => Tuple.Create(le.ProductId, le.CreateDateTimeUtc).ToValueTuple()));

                IEnumerable<(int, DateTime)> uniqueProductIds = [.. productIds];

                if (!uniqueProductIds.Any())
                {
                    return MitevexStatusCode.NoContent;
                }

                // DateTime equality compares ticks, so an input CreateDateTimeUtc that differs at
                // all from a stored one forms a different key. Example: stored (7, 10:00:00) and
                // input (7, 10:00:01) cause the stored row to be removed and a new row to be
                // added.
                foreach (var (productId, createDateTimeUtc) in uniqueProductIds.Distinct())
                {
                    var licenseExtension = licenseExtensions.TryGetEntity(le => le.ProductId == productId && le.CreateDateTimeUtc == createDateTimeUtc, out var doesLicenseExtensionDtoExist);

                    // A missing stored extension becomes a new entity that the branch below fills
                    // in and adds.
                    var dbLicenseExtension = dbContext.ProductLicenseExtensions.TryGetEntity(le => le.ProductId == productId && le.CreateDateTimeUtc == createDateTimeUtc, out var doesLicenseExtensionExist) ?? new ProductLicenseExtension();

                    // A stored extension whose key no longer appears in the input is removed. This
                    // branch only runs when a stored row was found.
                    if (!doesLicenseExtensionDtoExist)
                    {
                        dbContext.ProductLicenseExtensions.Remove(dbLicenseExtension);
                        continue;
                    }

                    dbLicenseExtension.ProductId = productId;
                    dbLicenseExtension.CreateDateTimeUtc = createDateTimeUtc;
                    // For every matched key, the expiration window and the support plan extension
                    // are overwritten from the DTO, even when the values are unchanged.
                    dbLicenseExtension.LicenseExpirationStartDateTimeUtc = licenseExtension.LicenseExpirationStartDateTimeUtc;
                    dbLicenseExtension.LicenseExpirationEndDateTimeUtc = licenseExtension.LicenseExpirationEndDateTimeUtc;
                    dbLicenseExtension.SupportPlanExtensionTimeSpan = licenseExtension.SupportPlanExtensionTimeSpan;

                    if (!doesLicenseExtensionExist)
                    {
                        dbContext.ProductLicenseExtensions.Add(dbLicenseExtension);
                    }
                }

                try
                {
                    // All staged changes are written in one SaveChanges call, and a failure is
                    // reported as DatabaseSetError.
                    dbContext.SaveChanges();
                }
                catch (Exception e)
                {
                    Log.Error(e, "An error occurred while attempting to insert, update, or remove one or more product license extensions from the database.");

                    return MitevexStatusCode.DatabaseSetError;
                }

                return MitevexStatusCode.Ok;
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to set the product license extensions.");

                // Exceptions raised before saving, including reading the stored extensions, are
                // reported as DatabaseGetError.
                return MitevexStatusCode.DatabaseGetError;
            }
        }

        /// <summary>
        /// Gets product license extensions from the database.
        /// </summary>
        /// <returns>
        ///     A tuple containing a list of product license extensions, and an
        ///     <see cref="MitevexStatusCode" />
        ///     indicating the outcome of the operation.
        /// </returns>
        public (IEnumerable<ProductLicenseExtensionDto>?, MitevexStatusCode) GetProductLicenseExtensions()
        {
            try
            {
                Log.Verbose("CyretixRepository.GetProductLicenseExtensions was called.");

                using var scope = _provider.CreateScope();
                using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

                // ToList loads every stored extension while the context is open, before the rows
                // are converted to DTOs.
                var licenseExtensions = dbContext.ProductLicenseExtensions.ToList().ToDto();

                return (licenseExtensions, MitevexStatusCode.Ok);
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while attempting to get the product license extensions.");

                return (null, MitevexStatusCode.DatabaseGetError);
            }
        }
    }
}
