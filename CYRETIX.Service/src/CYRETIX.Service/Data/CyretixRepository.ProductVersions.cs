/*
 * Stores and prunes product install packages and the release rows that link each product to a
 * package. Every public method opens its own DI scope and CyretixDbContext, logs its call, and
 * turns any exception into a MitevexStatusCode instead of throwing. DeleteInstallPackages deletes
 * old package files on disk and clears their FilePath. ResetInstallPackageInformation wipes
 * release, installation-history and package rows, then the package directory. UpsertProductVersion
 * stores the product, its package and the ProductVersionRelease joining them while holding
 * _upsertLock. The two GetProductVersion overloads read one release, by package id or by package
 * version, as a DTO.
 */
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using CYRETIX.Common;
using CYRETIX.Service.Data.Extensions;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Tables;
using Microsoft.EntityFrameworkCore;
using Serilog;
using System.Linq.Expressions;

namespace CYRETIX.Service.Data;

public partial class CyretixRepository : ICyretixRepository
{
    #region ICyretixRepository Implementation

    /// <summary>
    /// Keeps the newest keepLatest packages per product, plus the package whose version matches the
    /// product's current version, and deletes the rest from disk. For example, with 5 file-backed
    /// packages for one product and keepLatest 2, the 3 oldest become candidates; if one of those
    /// matches the current version it is spared, so 2 files are deleted.
    /// </summary>
    public MitevexStatusCode DeleteInstallPackages(int keepLatest)
    {
        try
        {
            Log.Verbose("CyretixRepository.DeleteInstallPackages was called. KeepLatest: {KeepLatest}", keepLatest);
            // Zero is treated as "keep everything" rather than "keep none", so it returns before
            // any database work.
            if (keepLatest == 0)
            {
                Log.Verbose("KeepLatest is set to 0. Nothing will be cleaned up.");
                return MitevexStatusCode.NoContent;
            }
            else if (keepLatest < 0)
            {
                Log.Warning("KeepLatest is negative, which is invalid.");
                return MitevexStatusCode.TooLow;
            }

            using var scope      = _provider.CreateScope();
            using var dbContext  = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();
            // Only packages that still have a FilePath are considered. AsEnumerable moves the
            // grouping, ordering and Skip into memory. Each product's packages are ordered newest
            // first by CreateDateTimeUtc, so Skip(keepLatest) leaves only the older ones. The
            // entities stay tracked, so the FilePath changes below are saved by SaveChanges.
            var       packages = dbContext.InstallPackages.Include(ipi => ipi.Product)
                                                          .ThenInclude(p => p.ProductFamily)
                                                          .Include(ipi => ipi.Product)
                                                          .ThenInclude(p => p.ProductVersion)
                                                          .Include(ipi => ipi.Release)
                                                          .Where(ipi => ipi.FilePath != null)
                                                          .AsEnumerable()
                                                          .GroupBy(package => package.Product.Id)
                                                          .Select(group => group.OrderByDescending(package => package.CreateDateTimeUtc).Skip(keepLatest))
                                                          .SelectMany(packages => packages)
                                                          .ToList();
            // Maps each ProductVersion Id to its InstalledVersion, falling back to HistoryVersion.
            // Rows with neither are dropped in memory after AsEnumerable, so the dictionary values
            // are never null. The key is compared with package.ProductId below.
            var currentVersions = dbContext.ProductVersions.Select(pv => new
                                                                         {
                                                                             Id      = pv.Id,
                                                                             Version = pv.InstalledVersion ?? pv.HistoryVersion
                                                                         })
                                            .AsEnumerable()
                                            .Where(pv => pv.Version != null)
                                            .ToDictionary(pv => pv.Id, pv => pv.Version!);

            foreach ((int productId, var version) in currentVersions)
            {
                // FirstOrDefault spares one package per product; if several candidates share the
                // current version, only the first one found is kept.
                var currentPackage = packages.FirstOrDefault(package => package.ProductId == productId && package.Version == version);
                if (currentPackage != null)
                {
                    packages.Remove(currentPackage);
                }
            }

            // Reached when every product has at most keepLatest packages or the only older package
            // is the current one.
            if (packages.Count == 0)
            {
                Log.Verbose("There are no old packages to delete.");
                return MitevexStatusCode.NoContent;
            }

            // FilePath is cleared only after the file is deleted or found missing. If Delete
            // throws, the path stays set, the error is logged, and the loop moves on to the next
            // package. That package remains a candidate on a later call.
            foreach (var package in packages)
            {
                try
                {
                    if (System.IO.File.Exists(package.FilePath))
                    {
                        System.IO.File.Delete(package.FilePath!);
                    }
                    package.FilePath = null;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "An error occurred while attempting to remove a package from disk. Package: {@Package}", package.ToDto());
                }
            }

            try
            {
                // Persists the cleared FilePath values. Files deleted in the loop above stay
                // deleted even if this save fails.
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to update a set of DBOs from the database. Packages: {@Packages}", packages.ToDto());
                return MitevexStatusCode.DbContextFailed;
            }


            return MitevexStatusCode.Ok;
        }
        catch (Exception ex)
        {
            // Catches failures from the queries or the grouping, such as a database error while
            // loading packages.
            Log.Error(ex, "An error occurred while attempting to delete outdated InstallationPackageInformation entities.");
            return MitevexStatusCode.UnknownError;
        }
    }

    /// <summary>
    /// Database rows are removed first. The directory is touched only after SaveChanges succeeds,
    /// so a failed save returns DbContextFailed with the files untouched.
    /// </summary>
    public MitevexStatusCode ResetInstallPackageInformation()
    {
        try
        {
            Log.Verbose("CyretixRepository.ResetInstallPackageInformation was called.");
            using var scope     = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // RemoveRange over a whole DbSet loads every row and marks it deleted. All three
            // tables are then removed in one SaveChanges call.
            dbContext.ProductVersionReleases.RemoveRange(dbContext.ProductVersionReleases);
            dbContext.InstallationHistories.RemoveRange(dbContext.InstallationHistories);
            dbContext.InstallPackages.RemoveRange(dbContext.InstallPackages);

            try
            {
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to delete all ProductVersionRelease, InstallationHistory, and InstallPackage records from the database.");
                return MitevexStatusCode.DbContextFailed;
            }

            try
            {
                var directoryInfo = new DirectoryInfo(CyretixConstants.AppData.InstallPackages.Directory);
                // Recursive delete of the whole package directory. A failure here is only logged
                // and the method still returns Ok, so rows can be gone while files remain.
                if (directoryInfo.Exists)
                    directoryInfo.Delete(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to delete all install packages.");
            }

            return MitevexStatusCode.Ok;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to reset InstallationPackageInformation and related entities.");
            return MitevexStatusCode.UnknownError;
        }
    }

    /// <summary>
    /// The product is upserted first and persists even when the DTO has no package or release date,
    /// in which case NoContent is returned. Otherwise the package is upserted, and a release row is
    /// found by product id and package id, then updated or inserted.
    /// </summary>
    public MitevexStatusCode UpsertProductVersion(ProductVersionDto productVersionDto)
    {
        try
        {
            Log.Verbose("CyretixRepository.UpsertProductVersion was called. ProductVersion: {@ProductVersion}", productVersionDto);
            // The lock scope lives until the method returns, so the product, package and release
            // upserts all run under it.
            using var upsertLockScope = _upsertLock.EnterScope(); // concurrent callers store the same release

            using var scope     = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // UpsertProduct and UpsertInstallPackageInformation work through their own calls. The
            // entities are then re-read through this dbContext, so that this context tracks the
            // instances it links.
            var statusCode = UpsertProduct(productVersionDto.Product);
            if (statusCode.IsErrorCode())
            {
                return statusCode;
            }

            // Single throws if the product row is missing or duplicated. The outer catch turns
            // that into UnknownError.
            var product = dbContext.Products.Single(product => product.Id == productVersionDto.Product.ProductId);

            if (productVersionDto.InstallPackage == null || productVersionDto.ReleaseDateTimeUtc == null)
            {
                return MitevexStatusCode.NoContent;
            }

            statusCode = UpsertInstallPackageInformation(productVersionDto.InstallPackage);
            if (statusCode.IsErrorCode())
            {
                return statusCode;
            }

            var packageInformation = dbContext.InstallPackages.Single(package => package.PackageId == productVersionDto.InstallPackage.PackageId);
            // Falls back to a new ProductVersionRelease when the lookup yields null. The exists
            // flag decides below whether the entity must be added or is already tracked.
            var productVersionRelease = dbContext.ProductVersionReleases.Include(pvr => pvr.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .Include(pvr => pvr.InstallPackageInformation)
                                                                         .ThenInclude(ipi => ipi.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .TryGetEntity(dbo => dbo.ProductId == productVersionDto.Product.ProductId &&
                                                                                              dbo.InstallPackageInformation.PackageId == productVersionDto.InstallPackage.PackageId,
                                                                                       out var exists) ??
                                          new ProductVersionRelease();

            // Assigned in both cases, so an existing release is re-pointed at the current product
            // and package, and its date is overwritten. Value cannot fail here because a null
            // ReleaseDateTimeUtc returned NoContent earlier.
            productVersionRelease.Product               = product;
            productVersionRelease.InstallPackageInformation = packageInformation;
            productVersionRelease.ReleaseDateTimeUtc        = productVersionDto.ReleaseDateTimeUtc.Value;

            if (!exists)
            {
                dbContext.ProductVersionReleases.Add(productVersionRelease);
            }

            try
            {
                dbContext.SaveChanges();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "An error occurred while attempting to insert a DBO into the database. ProductVersionRelease: {@ProductVersionRelease}",
                          productVersionRelease.ToDto());
                return MitevexStatusCode.DbContextFailed;
            }

            return MitevexStatusCode.Ok;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to upsert a ProductVersionRelease: {@ProductVersionRelease}", productVersionDto);
            return MitevexStatusCode.UnknownError;
        }
    }

    /// <summary>
    /// Looks a release up by product id and package Guid. A miss is logged as an error and returns
    /// NotFound with a null DTO. The includes load the product, its family and version, and the
    /// package's product and family along with the release.
    /// </summary>
    public (ProductVersionDto? productVersion, MitevexStatusCode statusCode) GetProductVersion(int productId, Guid packageId)
    {
        try
        {
            Log.Verbose("CyretixRepository.GetProductVersion was called. ProductId: {ProductId}, PackageId: {PackageId}", productId, packageId);

            using var scope     = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var productVersionRelease = dbContext.ProductVersionReleases.Include(pvr => pvr.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .Include(pvr => pvr.Product)
                                                                         .ThenInclude(p => p.ProductVersion)
                                                                         .Include(pvr => pvr.InstallPackageInformation)
                                                                         .ThenInclude(ipi => ipi.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .TryGetEntity(dbo => dbo.ProductId == productId &&
                                                                                              dbo.InstallPackageInformation.PackageId == packageId,
                                                                                       out var exists);

            if (!exists)
            {
                Log.Error("The specified product version does not exist in the database. ProductId: {ProductId}, PackageId: {PackageId}", productId, packageId);
                return (null, MitevexStatusCode.NotFound);
            }

            // The null-forgiving operator relies on exists being true only when an entity was
            // returned.
            return (productVersionRelease!.ToDto(), MitevexStatusCode.Ok);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to get a product version.");
            return (null, MitevexStatusCode.UnknownError);
        }
    }

    /// <summary>
    /// Same as the Guid overload, except the release is matched by equality between its package's
    /// Version and the given version.
    /// </summary>
    public (ProductVersionDto? productVersion, MitevexStatusCode statusCode) GetProductVersion(int productId, Version version)
    {
        try
        {
            Log.Verbose("CyretixRepository.GetProductVersion was called. ProductId: {ProductId}, Version: {Version}", productId, version);

            using var scope     = _provider.CreateScope();
            using var dbContext = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var productVersionRelease = dbContext.ProductVersionReleases.Include(pvr => pvr.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .Include(pvr => pvr.Product)
                                                                         .ThenInclude(p => p.ProductVersion)
                                                                         .Include(pvr => pvr.InstallPackageInformation)
                                                                         .ThenInclude(ipi => ipi.Product)
                                                                         .ThenInclude(p => p.ProductFamily)
                                                                         .TryGetEntity(dbo => dbo.ProductId == productId &&
                                                                                              dbo.InstallPackageInformation.Version == version,
                                                                                       out var exists);

            if (!exists)
            {
                Log.Error("The specified product version does not exist in the database. ProductId: {ProductId}, Version: {Version}", productId, version);
                return (null, MitevexStatusCode.NotFound);
            }

            // Reached only when exists is true, so productVersionRelease is expected to be
            // non-null here.
            return (productVersionRelease!.ToDto(), MitevexStatusCode.Ok);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while attempting to get a product version.");
            return (null, MitevexStatusCode.UnknownError);
        }
    }

    #endregion
}
