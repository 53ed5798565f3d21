/*
 * Streams downloaded install packages into a per-product-family cache folder while computing a
 * running CRC-32, then checks that hash against the expected one and records the file path through
 * ICyretixRepository. Per-download state lives in _cacheTable, keyed by PackageId. Consume opens
 * the file and hasher on the first chunk for an id, and the entry stays open until OnComplete
 * succeeds or Discard removes it, so every download must end with Complete or Discard. The lookup
 * methods read package or product-version records from the repository and pass them through
 * ValidatePackage, which clears a recorded path whose file no longer exists. Cleanup and Reset
 * delegate record removal to the repository, and Cleanup also prunes subdirectories of the family
 * folders.
 */
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.Common;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data.Interfaces;
using CYRETIX.Service.Data.Tables;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using MITEVEX.Common.Enums;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Buffers;

namespace CYRETIX.Service.Data
{
    public class CacheManager
    {
        private readonly IServiceProvider _provider;
        private readonly AppConfig _config;
        /// <summary>
        /// Open downloads keyed by PackageId, each holding the file stream being written and the
        /// CRC-32 of every byte written to it so far.
        /// </summary>
        private readonly Dictionary<Guid, (FileStream, Crc32)> _cacheTable;

        public CacheManager(IServiceProvider provider)
        {
            Log.Verbose("Initializing CacheManager class.");

            _provider = provider;

            // Resolved once here; only Cleanup reads it, for the KeepLatestPackages count.
            _config = _provider.GetRequiredService<AppConfig>();
            _cacheTable = new Dictionary<Guid, (FileStream Stream, Crc32 Hash)>();
        }

        public static string GetCacheProductPath(ProductFamilyDto productFamily)
        {
            return Path.Combine(CyretixConstants.AppData.InstallPackages.Directory, productFamily.Name);
        }

        public static string GetCacheFilePath(InstallPackageInformationDto packageInfo)
        {
            // A package of product "Agent" at version 1.2.3 maps to "<family
            // folder>/Agent_1.2.3.aip", so every download of the same product and version targets
            // the same file.
            return Path.Combine(GetCacheProductPath(packageInfo.Product.ProductFamily), $"{packageInfo.Product.Name}_{packageInfo.Version}.aip");
        }

        public void Consume(InstallPackageInformationDto packageInfo, ReadOnlySpan<Byte> buffer)
        {
            // On the first chunk for a package, this creates the folder and the file.
            // FileMode.Create truncates any file already at that path, and FileShare.None keeps
            // other handles off it until the entry is closed.
            if (!_cacheTable.TryGetValue(packageInfo.PackageId, out (FileStream stream, Crc32 hash) entry))
            {
                var filePath = CacheManager.GetCacheFilePath(packageInfo);

                var directory = Path.GetDirectoryName(filePath)!;

                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                entry.stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None);
                entry.hash = new Crc32();

                _cacheTable[packageInfo.PackageId] = entry;
            }

            // Each chunk is appended and hashed in the order given, so callers must pass chunks in
            // file order for the hash to match.
            entry.stream.Write(buffer);
            entry.hash.Append(buffer);
        }

        /// <summary>
        /// On success, packageInfo has FilePath set to the cache path and has been upserted. On any
        /// error, Discard drops the table entry and deletes the file at the computed cache path.
        /// </summary>
        public MitevexStatusCode Complete(ref InstallPackageInformationDto packageInfo)
        {
            Log.Verbose("CacheManager.Complete was called. PackageId: {PackageId}, PackageInfo: {@PackageInfo}", packageInfo.PackageId, packageInfo);

            MitevexStatusCode result = OnComplete(ref packageInfo);

            if (result.IsErrorCode())
            {
                // This also runs when OnComplete found no entry (FileNotFound), and in that case
                // an earlier completed file at the same cache path is deleted as well.
                Discard(packageInfo);
            }

            return result;
        }

        public void Discard(InstallPackageInformationDto packageInfo)
        {
            Log.Verbose("CacheManager.Discard was called. PackageId: {PackageId}, PackageInfo: {@PackageInfo}", packageInfo.PackageId, packageInfo);

            // Disposing first releases the handle that was opened with FileShare.None, before the
            // file is deleted.
            if (_cacheTable.TryGetValue(packageInfo.PackageId, out (FileStream stream, Crc32 hash) entry))
            {
                entry.stream.Dispose();
                _cacheTable.Remove(packageInfo.PackageId);
            }

            var filePath = CacheManager.GetCacheFilePath(packageInfo);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>
        /// Uses the recorded FilePath when there is one, otherwise the computed cache path. It
        /// deletes the file, then clears FilePath and upserts the record so the package reads as
        /// not downloaded. If the upsert fails, the repository status is returned, but the file is
        /// already gone.
        /// </summary>
        public MitevexStatusCode DeleteFile(ref InstallPackageInformationDto packageInfo)
        {
            Log.Verbose("CacheManager.DeleteFile was called. PackageId: {PackageId}, PackageInfo: {@PackageInfo}", packageInfo.PackageId, packageInfo);

            var filePath = packageInfo.FilePath ?? CacheManager.GetCacheFilePath(packageInfo);

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            var repo = _provider.GetRequiredService<ICyretixRepository>();

            packageInfo.FilePath = null;
            var result = repo.UpsertInstallPackageInformation(packageInfo);

            if (result.IsErrorCode())
            {
                Log.Error("The package could not be modified to remove its file path. FilePath: {FilePath}, Status: {Status}", filePath, result);

                return result;
            }

            return MitevexStatusCode.OK;
        }

        /// <summary>
        /// With mustBeDownloaded and an empty or whitespace path, it returns NotFound. A set path
        /// with no file on disk is cleared through DeleteFile, whose status is ignored. After that
        /// it returns InselfVerifiable when a download is required, otherwise the package with OK.
        /// For example, with mustBeDownloaded false, a path of "  " fails File.Exists and is reset.
        /// </summary>
        private (InstallPackageInformationDto?, MitevexStatusCode) ValidatePackage(InstallPackageInformationDto packageInfo, Boolean mustBeDownloaded)
        {
            Log.Verbose("CacheManager.GetPackage was called. MustBeDownloaded: {MustBeDownloaded}", mustBeDownloaded);

            if (mustBeDownloaded && String.IsNullOrWhiteSpace(packageInfo.FilePath))
            {
                Log.Error("The caller expects a downloaded package, but the queried package has not been downloaded.");

                return (null, MitevexStatusCode.NotFound);
            }

            if (packageInfo.FilePath != null && !File.Exists(packageInfo.FilePath))
            {
                Log.Warning("The provided function returned a package that has a file path but does not exist on disk. The package file path will be reset, meaning the package must be re-downloaded.");

                DeleteFile(ref packageInfo);

                if (mustBeDownloaded)
                {
                    return (null, MitevexStatusCode.InselfVerifiable);
                }
            }

            return (packageInfo, MitevexStatusCode.OK);
        }

        /// <summary>
        /// A repository error is returned unchanged. Otherwise the package is assumed non-null and
        /// is validated.
        /// </summary>
        private (InstallPackageInformationDto?, MitevexStatusCode) GetPackage(Func<(InstallPackageInformationDto?, MitevexStatusCode)> packageFunc, Boolean mustBeDownloaded)
        {
            Log.Verbose("CacheManager.GetPackage was called. MustBeDownloaded: {MustBeDownloaded}", mustBeDownloaded);

            (var packageInfo, MitevexStatusCode result) = packageFunc();

            if (result.IsErrorCode())
            {
                Log.Error("The provided function encountered an error. Status: {Status}", result);

                return (null, result);
            }

            Log.Verbose("The provided function returned the following package. PackageInfo: {@PackageInfo}, MustBeDownloaded: {MustBeDownloaded}", packageInfo, mustBeDownloaded);

            return ValidatePackage(packageInfo!, mustBeDownloaded);
        }

        public (InstallPackageInformationDto?, MitevexStatusCode) GetPackage(Guid packageId, Boolean mustBeDownloaded)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            return GetPackage(() => repo.GetInstallPackageInformation(packageId), mustBeDownloaded);
        }

        public (InstallPackageInformationDto?, MitevexStatusCode) GetPackage(Int32 productId, Version version, Boolean mustBeDownloaded)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            return GetPackage(() => repo.GetInstallPackageInformation(productId, version), mustBeDownloaded);
        }

        /// <summary>
        /// PackageId takes precedence over ProductId plus Version, and a request with neither
        /// returns InselfVerifiable. InstallPackage is set only on success and is left unchanged on
        /// error.
        /// </summary>
        public MitevexStatusCode AssertPackage(ref InstallRequestDto installRequest, Boolean mustBeDownloaded)
        {
            Log.Verbose("CacheManager.AssertPackage was called. InstallRequest: {@InstallRequest}, MustBeDownloaded: {MustBeDownloaded}", installRequest, mustBeDownloaded);

            if (installRequest.PackageId.HasValue)
            {
                (var packageInfo, MitevexStatusCode result) = GetPackage(installRequest.PackageId.Value, mustBeDownloaded);

                if (result.IsErrorCode())
                {
                    Log.Error("An error occurred while attempting to assert the package exists based on PackageId: {PackageId}. Status: {Status}", installRequest.PackageId.Value, result);

                    return result;
                }

                installRequest.InstallPackage = packageInfo;

                return MitevexStatusCode.OK;
            }
            else if (installRequest.Version is not null)
            {
                (var packageInfo, MitevexStatusCode result) = GetPackage(installRequest.ProductId, installRequest.Version, mustBeDownloaded);

                if (result.IsErrorCode())
                {
                    Log.Error("An error occurred while attempting to assert the package exists based on ProductId: {ProductId} and Version: {Version}. Status: {Status}", installRequest.ProductId, installRequest.Version, result);

                    return result;
                }

                installRequest.InstallPackage = packageInfo;

                return MitevexStatusCode.OK;
            }

            return MitevexStatusCode.InselfVerifiable;
        }

        /// <summary>
        /// Each collection that is not supplied is loaded from the repository, and a null Item1
        /// becomes an empty array. GetProductVersion and GetLatestProductVersion pass none, so each
        /// of their calls loads all four sets. The Where results are deferred LINQ queries over
        /// these collections. LicenseValidationMap is the first map for the product, or null.
        /// </summary>
        private void AddProductVersionData(ref ProductVersionDto productVersion, IEnumerable<ProductLicenseDto>? licenses = null, IEnumerable<LicenseValidationMapDto>? licenseValidationMaps = null, IEnumerable<ProductVersionManagementDto>? managementRules = null, IEnumerable<ProductLicenseExtensionDto>? licenseExtensions = null)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            if (licenses is null)
            {
                licenses = repo.GetProductLicenses().Item1 ?? Array.Empty<ProductLicenseDto>();
            }

            if (licenseValidationMaps is null)
            {
                licenseValidationMaps = repo.GetLicenseValidationMaps().Item1 ?? Array.Empty<LicenseValidationMapDto>();
            }

            if (managementRules is null)
            {
                managementRules = repo.GetManagementRules().Item1 ?? Array.Empty<ProductVersionManagementDto>();
            }

            if (licenseExtensions is null)
            {
                licenseExtensions = repo.GetProductLicenseExtensions().Item1 ?? Array.Empty<ProductLicenseExtensionDto>();
            }

            Int32 productId = productVersion.Product.ProductId;

            productVersion.ProductLicenses = licenses!.Where(pl => pl.ProductId == productId);
            productVersion.LicenseValidationMap = licenseValidationMaps!.FirstOrDefault(lvm => lvm.ProductId == productId);
            productVersion.ManagementRules = managementRules!.Where(mr => mr.ProductId == productId);
            productVersion.LicenseExtensions = licenseExtensions!.Where(le => le.ProductId == productId);
        }

        /// <summary>
        /// A version without an install package skips validation. A failed validation, for example
        /// a required download with no file, fails the whole lookup. On success, the status
        /// returned is the validation status, or the repository's status when validation was
        /// skipped.
        /// </summary>
        public (ProductVersionDto?, MitevexStatusCode) GetProductVersion(Int32 productId, Version version, Boolean mustBeDownloaded)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            (ProductVersionDto? productVersion, MitevexStatusCode result) = repo.GetProductVersion(productId, version);

            if (result.IsErrorCode())
            {
                return (null, result);
            }

            if (productVersion!.InstallPackage is not null)
            {
                result = ValidatePackage(productVersion.InstallPackage, mustBeDownloaded).Item2;

                if (result.IsErrorCode())
                {
                    return (null, result);
                }
            }

            AddProductVersionData(ref productVersion);

            return (productVersion, result);
        }

        /// <summary>
        /// Same flow as GetProductVersion, but asks the repository for the latest version and
        /// passes applyManagementRules through to it.
        /// </summary>
        public (ProductVersionDto?, MitevexStatusCode) GetLatestProductVersion(Int32 productId, Boolean mustBeDownloaded, Boolean applyManagementRules)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            (ProductVersionDto? productVersion, MitevexStatusCode result) = repo.GetLatestProductVersion(productId, applyManagementRules);

            if (result.IsErrorCode())
            {
                return (null, result);
            }

            if (productVersion!.InstallPackage is not null)
            {
                result = ValidatePackage(productVersion.InstallPackage, mustBeDownloaded).Item2;

                if (result.IsErrorCode())
                {
                    return (null, result);
                }
            }

            AddProductVersionData(ref productVersion);

            return (productVersion, result);
        }

        /// <summary>
        /// Collects each product's latest version with management rules ignored, then adds the
        /// version each management rule names. For example, product 5 with latest 2.0 and a rule
        /// naming 1.4 yields both versions. Failures for single products or rules are skipped, so
        /// OK is returned unless GetAllProducts fails.
        /// </summary>
        public (IEnumerable<ProductVersionDto>?, MitevexStatusCode) GetLatestProductVersions(Boolean mustBeDownloaded = false)
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            (var products, MitevexStatusCode result) = repo.GetAllProducts();

            if (result.IsErrorCode())
            {
                return (null, result);
            }

            var productVersions = new List<ProductVersionDto>();

            foreach (var product in products!)
            {
                Int32 productId = product.ProductId;

                (var productVersion, result) = GetLatestProductVersion(productId, mustBeDownloaded, applyManagementRules: false);

                if (!result.IsErrorCode())
                {
                    productVersions.Add(productVersion!);
                }
            }

            IEnumerable<ProductVersionManagementDto> rules = repo.GetManagementRules().Item1;

            if (rules is null)
            {
                rules = Array.Empty<ProductVersionManagementDto>();
            }

            foreach (var rule in rules)
            {
                Int32 productId = rule.ProductId;

                (var productVersion, result) = GetProductVersion(productId, rule.Version, mustBeDownloaded);

                // The duplicate check relies on ProductVersionDto's equality, so a rule naming the
                // latest version is not added twice only if that equality matches the two objects.
                if (!result.IsErrorCode() && !productVersions.Contains(productVersion!))
                {
                    productVersions.Add(productVersion!);
                }
            }

            return (productVersions, MitevexStatusCode.OK);
        }

        /// <summary>
        /// First the repository deletes packages beyond KeepLatestPackages. Then every subdirectory
        /// under each distinct family folder is removed; files directly in a family folder are not
        /// touched here. The status returned is that of the last failed step, or OK.
        /// IsSuccessStatusCode is used here rather than IsErrorCode.
        /// </summary>
        public MitevexStatusCode Cleanup()
        {
            MitevexStatusCode result = MitevexStatusCode.OK;

            var repo = _provider.GetRequiredService<ICyretixRepository>();

            // Individual product version mitigation.
            MitevexStatusCode state = repo.DeleteInstallPackages(_config.PropertyCache.KeepLatestPackages);

            if (!state.IsSuccessStatusCode())
            {
                result = state;
            }

            // Partitioned product family mitigation.
            (var products, state) = repo.GetAllProducts();

            if (!state.IsSuccessStatusCode())
            {
                result = state;
            }
            else
            {
                // Distinct relies on the family DTO's equality. Families that still repeat map to
                // the same path and are simply visited again.
                foreach (var productFamilyPath in products!.Select(product => product.ProductFamily).Distinct().Select(GetCacheProductPath))
                {
                    if (Directory.Exists(productFamilyPath))
                    {
                        var directories = Directory.EnumerateDirectories(productFamilyPath);

                        foreach (var directory in directories)
                        {
                            try
                            {
                                Directory.Delete(directory, true);
                            }
                            catch (Exception ex)
                            {
                                // A directory that cannot be deleted is logged and skipped, so one
                                // failure does not stop the rest of the cleanup.
                                Log.Warning(ex, "The automatic package cache cleanup failed to remove directory '" + directory + "'.");
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only the repository records are reset. Open entries in _cacheTable and files on disk are
        /// left as they are.
        /// </summary>
        public MitevexStatusCode Reset()
        {
            var repo = _provider.GetRequiredService<ICyretixRepository>();

            return repo.ResetInstallPackageInformation();
        }

        /// <summary>
        /// The entry is removed only after both hash checks pass. On any earlier failure it stays
        /// in the table for Complete's call to Discard.
        /// </summary>
        private MitevexStatusCode OnComplete(ref InstallPackageInformationDto packageInfo)
        {
            if (!_cacheTable.TryGetValue(packageInfo.PackageId, out (FileStream stream, Crc32 hash) entry))
            {
                Log.Error("CacheManager.Complete was called, but nothing has been cached for PackageId: {PackageId}. PackageInfo: {@PackageInfo}", packageInfo.PackageId, packageInfo);

                return MitevexStatusCode.FileNotFound;
            }

            if (packageInfo.Crc32Hash is null)
            {
                Log.Error("The incoming package with PackageId: {PackageId} does not have a hash and thus cannot be validated. The package will be discarded. PackageInfo: {@PackageInfo}", packageInfo.PackageId, packageInfo);

                return MitevexStatusCode.FileNotFound;
            }

            // GetCurrentHash returns the CRC-32 of every byte appended so far without resetting
            // it. System.IO.Hashing gives it as four little-endian bytes, so Crc32Hash must use
            // the same byte order for SequenceEqual to match.
            var hashBytes = entry.hash.GetCurrentHash();

            if (!hashBytes.SequenceEqual(packageInfo.Crc32Hash))
            {
                Log.Error("The incoming package with PackageId: {PackageId} has a different hash than what was calculated locally. The package will be discarded. LocalHash: {@LocalHash}, IncomingHash: {@IncomingHash}, PackageInfo: {@PackageInfo}", [ packageInfo.PackageId, hashBytes, packageInfo.Crc32Hash, packageInfo ]);

                return MitevexStatusCode.PackageHashMismatch;
            }

            // The stream is closed and flushed before the path is recorded, so the stored FilePath
            // points to a complete file.
            entry.stream.Close();
            entry.stream.Dispose();
            _cacheTable.Remove(packageInfo.PackageId);

            packageInfo.FilePath = CacheManager.GetCacheFilePath(packageInfo);

            Log.Verbose("The package has been assigned a location. FilePath: {FilePath}", packageInfo.FilePath);

            var repo = _provider.GetRequiredService<ICyretixRepository>();

            MitevexStatusCode result = repo.UpsertInstallPackageInformation(packageInfo);

            // Here the entry has already been removed, so Complete's Discard only deletes the
            // finished file at the cache path.
            if (result.IsErrorCode())
            {
                Log.Error("The incoming package with PackageId: {PackageId} was validated successfully but could not be inserted into the database. The package will be discarded. PackageInfo: {@PackageInfo}, Status: {Status}", packageInfo.PackageId, packageInfo, result);

                return result;
            }

            return MitevexStatusCode.OK;
        }
    }
}
