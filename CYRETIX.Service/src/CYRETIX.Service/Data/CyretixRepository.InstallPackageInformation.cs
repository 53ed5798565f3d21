/*
 * Stores and reads install package records, and clears the license-related tables. Each public
 * method opens its own DI scope and DbContext and wraps its work in try/catch, so failures come
 * back as status codes instead of exceptions. A failed SaveChanges maps to DbSaveError, and any
 * other exception maps to DbError. The upsert first runs UpsertProduct, then loads that product in
 * its own context and attaches it to a new or existing package row, all while holding a shared
 * lock. Readers find a package by package id, by product and version, by newest creation time, or
 * by the product's recorded installed version.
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
    ///     Delete all Attribute, Feature, ProductLicenseAttribute, ProductFeature, and ProductLicense records from the
    ///     database. Does not touch TrustedLicenseSigningKey records as these are obtained through downloads from CRS, not
    ///     AdminCli.
    /// </summary>
    public MitevexStatusCode ResetProductLicenses()
    {
        // The outer handler catches failures outside the save, such as resolving the context, and
        // reports them as DbError rather than DbSaveError.
        try
        {
            Log.Verbose("CyretixRepository.ResetProductLicenses was called.");
            // The scope and context live only for this call and are disposed when the method
            // returns.
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // Delete all attributes. Some may be connected to features.
            db.Attributes.RemoveRange(db.Attributes);

            // Delete all features. Some may be connected to attributes.
            db.Features.RemoveRange(db.Features);

            // Delete all ProductLicenseAttribute records, which connects ProductLicenses to their Attributes.
            db.ProductLicenseAttributes.RemoveRange(db.ProductLicenseAttributes);

            // Delete all ProductFeature records, which connects ProductLicenses to their Features.
            db.ProductFeatures.RemoveRange(db.ProductFeatures);

            // Delete all ProductLicenses.
            db.ProductLicenses.RemoveRange(db.ProductLicenses);

            // Delete all LicenseValidationMap records.
            db.LicenseValidationMaps.RemoveRange(db.LicenseValidationMaps);

            // Delete all ProductLicenseExtensions.
            db.ProductLicenseExtensions.RemoveRange(db.ProductLicenseExtensions);
            // RemoveRange enumerates each set, loading every row, and only marks the rows as
            // deleted. Nothing reaches the database until this single SaveChanges, so all seven
            // tables are cleared in one save; with a transactional provider that save applies all
            // of it or none of it.
            try
            {
                db.SaveChanges();
            }
            catch (Exception e)
            {
                Log.Error(e,
                    "An error occurred while attempting to delete all Attribute, Feature, ProductLicenseAttribute, ProductFeature, and ProductLicense records from the database.");
                // Returning here skips the outer catch, so callers can tell a failed save from an
                // earlier failure.
                return MitevexStatusCode.DbSaveError;
            }

            return MitevexStatusCode.Success;
        }
        catch (Exception e)
        {
            Log.Error(e,
                "An error occurred while attempting to reset the product licenses and related entities.");
            return MitevexStatusCode.DbError;
        }
    }

    /// <summary>
    ///     Upsert the install package information and specify whether to overwrite the existing file.
    /// </summary>
    public MitevexStatusCode UpsertInstallPackageInformation(InstallPackageInformationDto installPackageInformationDto)
    {
        try
        {
            Log.Verbose(
                "CyretixRepository.UpsertInstallPackageInformation was called. InstallPackageInformation: {@InstallPackageInformation}",
                installPackageInformationDto);
            // Lock.EnterScope holds the lock until the method returns, covering the product
            // upsert, the lookup and the save. Two callers storing the same package therefore
            // cannot both find no row and both insert one.
            using var upsertLockScope = _upsertLock.EnterScope(); // concurrent downloads store the same package

            // This should never happen, but just in case...
            if (installPackageInformationDto.Crc32Hash == null)
            {
                Log.Error(
                    "The incoming InstallPackageInformation does not have a hash, which is required in order for it to be stored in the database.");
                // The method rejects the call before opening a context or touching the product, so
                // nothing is written.
                return MitevexStatusCode.DbFromParamsError;
            }

            // The context is created only after the lock is held and the hash check passes.
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // Product family and version will be upserted if they're different from the one in the database.
            var status = UpsertProduct(installPackageInformationDto.Product);
            // An error from UpsertProduct is passed back unchanged, and no package data is saved.
            if (status.IsErrorCode())
            {
                Log.Error(
                    "An error occurred while attempting to upsert the connected Product: {@Product}, Status: {Status}",
                    installPackageInformationDto.Product, status);
                return status;
            }

            // Single throws if no product row has this id, or if more than one does. That
            // exception lands in the outer catch as DbError. The lookup depends on UpsertProduct
            // having stored a product under the DTO's ProductId.
            var product = db.Products
                .Include(p => p.ProductFamily)
                .Include(p => p.ProductVersion)
                .Single(product => product.Id == installPackageInformationDto.Product.ProductId);

            // If no package has this PackageId, the ?? supplies a new, untracked entity and hasDbo
            // decides below whether to add it. Otherwise the tracked row is updated in place.
            var dbo = db.InstallPackages
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductFamily)
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                .TryGetEntity(dbo => dbo.PackageId == installPackageInformationDto.PackageId, out var hasDbo)
                         ?? new InstallPackageInformation();

            // Don't allow the update because a file path was provided, but a package could not be found there. We should never provide a corrupt file path.
            if (installPackageInformationDto.FilePath != null && !File.Exists(installPackageInformationDto.FilePath))
            {
                // For a new entity dbo.FilePath is still unset here, so the log shows whatever the
                // existing row held, if anything.
                Log.Error(
                    "A file path was provided, but a corresponding package could not be found. ProvidedFilePath: {ProvidedFilePath}, DatabaseFilePath: {DatabaseFilePath}",
                    installPackageInformationDto.FilePath, dbo.FilePath);
                // The check runs before any field is assigned, so a rejected call leaves the
                // tracked entity unchanged.
                return MitevexStatusCode.DbFromParamsError;
            }

            // On an existing tracked row, these assignments become the changes that SaveChanges
            // writes.
            dbo.PackageId = installPackageInformationDto.PackageId;
            dbo.Product = product;
            dbo.Name = installPackageInformationDto.Name;
            dbo.Description = installPackageInformationDto.Description;
            dbo.Version = installPackageInformationDto.Version;
            // A null FilePath keeps the stored path. For example, an existing row with a path
            // keeps it, while a new row gets no path.
            if (installPackageInformationDto.FilePath != null) dbo.FilePath = installPackageInformationDto.FilePath;
            // The hash is always overwritten and cannot be null, because of the earlier check.
            dbo.Crc32Hash = installPackageInformationDto.Crc32Hash;
            dbo.CreateDateTimeUtc = installPackageInformationDto.CreateDateTimeUtc;

            // Only a new entity needs Add; changes to an existing tracked row are picked up by
            // change tracking.
            if (!hasDbo)
                db.InstallPackages.Add(dbo);

            try
            {
                db.SaveChanges();
            }
            catch (Exception e)
            {
                // Logs the entity as it was about to be saved, after the DTO fields were copied
                // in.
                Log.Error(e,
                    "An error occurred while attempting to insert a DBO into the database. InstallPackageInformation: {@InstallPackageInformation}",
                    dbo.ToDto());
                return MitevexStatusCode.DbSaveError;
            }

            return MitevexStatusCode.Success;
        }
        catch (Exception e)
        {
            // Also covers a failed product lookup from Single and a failed lock entry.
            Log.Error(e,
                "An error occurred while attempting to upsert InstallPackageInformation: {@InstallPackageInformation}",
                installPackageInformationDto);
            return MitevexStatusCode.DbError;
        }
    }

    /// <summary>
    /// Finds a package by PackageId and returns it as a DTO with Product, ProductFamily and
    /// ProductVersion loaded so that ToDto can include them. A missing package gives (null,
    /// EntityNotFoundInDb), and an exception gives (null, DbError).
    /// </summary>
    public (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode)
        GetInstallPackageInformation(Guid packageId)
    {
        try
        {
            Log.Verbose(
                "CyretixRepository.GetInstallPackageInformation was called. PackageId: {PackageId}", packageId);
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // Product is included twice so that both ProductFamily and ProductVersion are loaded
            // beneath it.
            var dbo = db.InstallPackages
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductFamily)
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                .TryGetEntity(dbo => dbo.PackageId == packageId, out var hasDbo);

            if (!hasDbo)
            {
                Log.Error("The specified package does not exist in the database. PackageId: {PackageId}",
                    packageId);
                return (null, MitevexStatusCode.EntityNotFoundInDb);
            }

            return (dbo.ToDto(), MitevexStatusCode.Success);
        }
        catch (Exception e)
        {
            Log.Error(e,
                "An error occurred while attempting to get InstallPackageInformation with PackageId: {PackageId}",
                packageId);
            return (null, MitevexStatusCode.DbError);
        }
    }

    /// <summary>
    /// Matches on product id and exact Version equality, with no range or nearest-version fallback.
    /// Returns EntityNotFoundInDb when no package matches.
    /// </summary>
    public (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode)
        GetInstallPackageInformation(int productId, Version version)
    {
        try
        {
            Log.Verbose(
                "CyretixRepository.GetInstallPackageInformation was called. ProductId: {ProductId}, Version: {Version}",
                productId, version);
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            var dbo = db.InstallPackages
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductFamily)
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                .TryGetEntity(dbo => dbo.Product.Id == productId && dbo.Version == version, out var hasDbo);

            if (!hasDbo)
            {
                Log.Error(
                    "A package for the specified product and version does not exist in the database. ProductId: {ProductId}, Version: {Version}",
                    productId, version);
                return (null, MitevexStatusCode.EntityNotFoundInDb);
            }

            return (dbo.ToDto(), MitevexStatusCode.Success);
        }
        catch (Exception e)
        {
            Log.Error(e,
                "An error occurred while attempting to get InstallPackageInformation with ProductId: {ProductId} and Version: {Version}",
                productId, version);
            return (null, MitevexStatusCode.DbError);
        }
    }

    /// <summary>
    /// "Latest" here means the newest CreateDateTimeUtc, not the highest Version. If a 2.0 package
    /// was created before a 1.9 package, the 1.9 package is returned. When creation times tie, the
    /// row returned is not defined by the query.
    /// </summary>
    public (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode)
        GetLatestInstallPackageInformation(int productId)
    {
        try
        {
            Log.Verbose(
                "CyretixRepository.GetLatestInstallPackageInformation was called. ProductId: {ProductId}", productId);
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // No TryGetEntity because we might be expecting null.
            var dbo = db.InstallPackages
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductFamily)
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                .Where(dbo => dbo.Product.Id == productId)
                .OrderByDescending(dbo => dbo.CreateDateTimeUtc)
                .FirstOrDefault();

            // FirstOrDefault returns null only when the product has no packages at all.
            if (dbo == null)
            {
                Log.Error("No packages for the specified product exist in the database. ProductId: {ProductId}",
                    productId);
                return (null, MitevexStatusCode.EntityNotFoundInDb);
            }

            return (dbo.ToDto(), MitevexStatusCode.Success);
        }
        catch (Exception e)
        {
            Log.Error(e,
                "An error occurred while attempting to get the InstallPackageInformation with ProductId: {ProductId}",
                productId);
            return (null, MitevexStatusCode.DbError);
        }
    }

    /// <summary>
    /// Resolves the product's installed version, then finds the package for that product and
    /// version.
    /// </summary>
    public (InstallPackageInformationDto? installPackageInformationDto, MitevexStatusCode statusCode)
        GetInstalledInstallPackageInformation(int productId)
    {
        try
        {
            Log.Verbose(
                "CyretixRepository.GetInstalledInstallPackageInformation was called. ProductId: {ProductId}", productId);
            using var scope = _provider.CreateScope();
            using var db = scope.ServiceProvider.GetRequiredService<CyretixDbContext>();

            // The ProductVersion row is looked up with productId as its Id.
            var productVersion = db.ProductVersions
                .TryGetEntity(pv => pv.Id == productId, out var hasProductVersion);

            // InstalledVersion is preferred, and HistoryVersion is used when it is null. For
            // example, with InstalledVersion null and HistoryVersion 3.1, the package for 3.1 is
            // looked up. The null-conditionals also cover a missing row.
            var installedVersion = productVersion?.InstalledVersion ?? productVersion?.HistoryVersion;
            if (!hasProductVersion || installedVersion == null)
            {
                Log.Error("The product with ProductId: {ProductId} is not installed.", productId);
                // A missing ProductVersion or missing version is reported as DbFromParamsError,
                // not EntityNotFoundInDb.
                return (null, MitevexStatusCode.DbFromParamsError);
            }

            // The package must belong to the product and carry exactly the resolved version.
            var dbo = db.InstallPackages
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductFamily)
                .Include(ipi => ipi.Product).ThenInclude(p => p.ProductVersion)
                .TryGetEntity(dbo => dbo.Product.Id == productId && dbo.Version == installedVersion, out var hasDbo);

            if (!hasDbo)
            {
                Log.Error(
                    "No packages for the installed product version exist in the database. ProductId: {ProductId}, Version: {Version}",
                    productId, installedVersion);
                return (null, MitevexStatusCode.EntityNotFoundInDb);
            }

            return (dbo.ToDto(), MitevexStatusCode.Success);
        }
        catch (Exception e)
        {
            // Exceptions from either lookup end here as DbError with a null DTO.
            Log.Error(e,
                "An error occurred while attempting to get the locally installed InstallPackageInformation for ProductId: {ProductId}",
                productId);
            return (null, MitevexStatusCode.DbError);
        }
    }
}
