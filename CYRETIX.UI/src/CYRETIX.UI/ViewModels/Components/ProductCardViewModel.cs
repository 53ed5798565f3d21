/*
 * View model for one product card. The constructor derives install-state flags and display text
 * once from a ProductVersionDto. It also builds three commands that send install, modify and
 * uninstall requests through _requests and push each progress report into InstallProgressPool.
 * Every command is enabled only while the pool is empty and gets a callback that runs
 * GetProductVersions, plus a finalizer that clears its package's pool entry. The card subscribes
 * to ProgressChanged to mirror progress for its own package and to re-query CanExecute, and
 * DisposeResources removes that subscription.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Installation.Enums;
using MITEVEX.Common.Models;
using CYRETIX.UI.Commands;
using CYRETIX.UI.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Components;

public partial class ProductCardViewModel : BaseViewModel
{
    /// <summary>
    /// Bound progress for this card's package; null means nothing is in flight for it.
    /// </summary>
    [ObservableProperty] private InstallProgressDto? _installProgress = null;
    /// <summary>
    /// The newer of the local installed and local history versions; it is compared with the package
    /// version and sent with modify and uninstall requests.
    /// </summary>
    private readonly Version? _installedVersion;

    public ProductDto Product { get; }
    public InstallPackageInformationDto? InstallPackage { get; }
    public DateTime? ReleaseDateTimeUtc { get; }
    public bool ProductIsInstalled { get; }
    public bool HistoryVersionIsLatest { get; }
    public bool UpgradeAvailable { get; }
    public bool LatestVersionInstalled { get; }
    public bool FutureVersionInstalled { get; }
    public bool InstalledAndUpgradeAvailable { get; }
    public bool ShowUpdate { get; }
    public string PackageHeader { get; }
    public string LocalInstalledProductVersion { get; }
    public string LocalHistoryProductVersion { get; }
    public string? LatestProductVersion { get; }
    public string ProductDescription { get; }
    public CyretixCommand<Guid, object?> InstallUpdate { get; }
    public CyretixCommand<Guid, object?> ModifyApp { get; }
    public CyretixCommand<Guid, object?> UninstallApp { get; }
    public bool RequiresLicense { get; init; }
    public bool HasLicense { get; init; }
    public bool LicenseValid { get; init; }



    public ProductCardViewModel(ProductVersionDto productVersion, bool requiresLicense = false, bool hasLicense = false, bool licenseValid = false)
    {
        Product = productVersion.Product;
        InstallPackage = productVersion.InstallPackage;
        ReleaseDateTimeUtc = productVersion.ReleaseDateTimeUtc;
        RequiresLicense = requiresLicense;
        HasLicense = hasLicense;
        LicenseValid = licenseValid;

        // Get the state of the product from the installed version and latest package information.
        ProductIsInstalled = Product.LocalInstalledVersion != null || Product.LocalHistoryVersion != null;
        // With System.Version, null compares lower than any version. So history 2.1 against
        // installed 2.0 picks history, a history version with no installed version also picks
        // history, and no history version picks installed.
        HistoryVersionIsLatest = Product.LocalHistoryVersion != null && Product.LocalHistoryVersion > Product.LocalInstalledVersion;
        _installedVersion = HistoryVersionIsLatest ? Product.LocalHistoryVersion : Product.LocalInstalledVersion;

        var latestInstallPackageVersion = InstallPackage?.Version;
        if (_installedVersion != null && latestInstallPackageVersion != null)
        {
            // The branches below read the sign as package against installed. For example, package
            // 1.2 against installed 1.3 sets FutureVersionInstalled, 1.3 against 1.3 sets
            // LatestVersionInstalled, and 1.4 against 1.3 sets UpgradeAvailable.
            var comparison = VersionHelper.CompareTo(latestInstallPackageVersion, _installedVersion);

            if (comparison < 0)
            {
                FutureVersionInstalled = true;
            }
            else if (comparison == 0)
            {
                LatestVersionInstalled = true;
            }
            else if (comparison > 0)
            {
                UpgradeAvailable = true;
            }
        }
        else if (latestInstallPackageVersion != null)
        {
            // Reached only when neither local version exists, so a fresh install also counts as an
            // upgrade; with no package at all, all three flags stay false.
            UpgradeAvailable = true;
        }

        // Tells a real update apart from the fresh-install case, which also sets UpgradeAvailable.
        InstalledAndUpgradeAvailable = ProductIsInstalled && UpgradeAvailable;

        PackageHeader = ProductIsInstalled ? "Update Available" : "Install";
        
        // A null version interpolates as empty text, so a product named Sample with no installed
        // version reads "Sample " with a trailing space.
        LocalInstalledProductVersion = $"{(!string.IsNullOrWhiteSpace(Product.Name) ? Product.Name : "Unknown")} {Product.LocalInstalledVersion}";
        LocalHistoryProductVersion = $"{(!string.IsNullOrWhiteSpace(Product.Name) ? Product.Name : "Unknown")} {Product.LocalHistoryVersion}";
        // Uses the package's own product name rather than Product.Name, and is null when no
        // package is known.
        LatestProductVersion = InstallPackage != null ? $"{InstallPackage.Product.Name} {InstallPackage.Version}" : null;
        ProductDescription = !string.IsNullOrWhiteSpace(Product.Description) ? Product.Description : "Click 'Check for Updates' to download information about this software.";

        // The Guid argument is the package to install. The second lambda allows execution only
        // while no package anywhere is installing, and the finalizer clears that package's pool
        // entry so the card and AnyInstalling reset.
        InstallUpdate = new CyretixCommand<Guid, object?>("installing an installation package", async (packageId, options) =>
            {
                var request = new InstallRequestDto(packageId)
                {
                    RequestType = InstallRequestType.Passive,
                    SuppressAppExitNotification = false
                };

                if (Product.ProductId == 1)
                {
                    request.ProcessId = Environment.ProcessId;
                }

                // Install mode is set only for a product with no local version; otherwise the
                // request keeps InstallRequestDto's default mode.
                if (!ProductIsInstalled)
                {
                    request.InstallMode = InstallMode.Install;
                }

                var result = await _requests.InstallUpdateAsync(
                    request,
                    async (InstallProgressDto progress) => await Task.Run(() =>
                    {
                        // Each progress report is stored in the shared pool on a thread-pool
                        // thread, and the pool raises ProgressChanged for every subscribed card.
                        InstallProgressPool.UpdateProgress(packageId, progress, "Install Update CYRETIX Command");
                    }));

                // On this status the app is shut down and the command reports OK instead of the
                // abort code.
                if (result == MitevexStatusCode.CYRETIX_APP_ABORTED_USER_WORKFLOW)
                {
                    App.Current.ShutdownThreadSafe();
                    return (null, MitevexStatusCode.OK);
                }
                // Shows the message asking the user to update CYRETIX and likewise reports OK in
                // place of the status code.
                if (result == MitevexStatusCode.PACKAGE_UNKNOWN_AIP_PROC_VERSION)
                {
                    ShowUnknownProcedureVersionMessage();
                    return (null, MitevexStatusCode.OK);
                }

                return (null, result);
            }, (_) => InstallProgressPool.AnyInstalling() == false,
            (_) => GetProductVersions.ExecuteAsync(false),
            (packageId) => InstallProgressPool.UpdateProgress(packageId, null, "Install Update CYRETIX Command Finalizer"));

        ModifyApp = new CyretixCommand<Guid, object?>("modifying an application", async (packageId, options) =>
            {
                // Modify addresses the product id and the chosen local version; the packageId only
                // keys the progress entries in the pool. _installedVersion is non-null only when a
                // local version exists.
                var request = new InstallRequestDto(Product.ProductId, _installedVersion!)
                {
                    RequestType = InstallRequestType.Passive,
                    SuppressAppExitNotification = false,
                    InstallMode = InstallMode.Modify
                };

                var result = await _requests.InstallUpdateAsync(
                    request,
                    async (InstallProgressDto progress) => await Task.Run(() =>
                    {
                        InstallProgressPool.UpdateProgress(packageId, progress, "Modify Package CYRETIX Command");
                    }));

                return (null, result);
            }, (_) => InstallProgressPool.AnyInstalling() == false,
            (_) => GetProductVersions.ExecuteAsync(false),
            (packageId) => InstallProgressPool.UpdateProgress(packageId, null, "Modify Package CYRETIX Command Finalizer"));

        UninstallApp = new CyretixCommand<Guid, object?>("uninstalling an application", async (packageId, options) =>
            {
                // Same request shape as ModifyApp, with Uninstall as the mode.
                var request = new InstallRequestDto(Product.ProductId, _installedVersion!)
                {
                    RequestType = InstallRequestType.Passive,
                    SuppressAppExitNotification = false,
                    InstallMode = InstallMode.Uninstall
                };

                var result = await _requests.InstallUpdateAsync(
                    request,
                    async (InstallProgressDto progress) => await Task.Run(() =>
                    {
                        InstallProgressPool.UpdateProgress(packageId, progress, "Uninstall Package CYRETIX Command");
                    }));

                return (null, result);
            }, (_) => InstallProgressPool.AnyInstalling() == false,
            (_) => GetProductVersions.ExecuteAsync(false),
            (packageId) => InstallProgressPool.UpdateProgress(packageId, null, "Uninstall Package CYRETIX Command Finalizer"));

        // The static event keeps a reference to this card until DisposeResources removes the
        // handler.
        InstallProgressPool.ProgressChanged += InstallProgressPool_ProgressChanged;
        // Picks up progress that is already in the pool, for example when the card is built while
        // an install is still running.
        UpdateProgress();
    }

    /// <summary>
    /// With no argument, reads this card's entry from the pool. While progress is shown the Status
    /// is cleared, and when idle a null Status becomes OK, but a non-null Status such as a failure
    /// code is kept.
    /// </summary>
    private void UpdateProgress(InstallProgressDto? progress = null)
    {
        if (InstallPackage != null && progress == null)
        {
            progress = InstallProgressPool.GetProgress(InstallPackage.PackageId);
        }

        InstallProgress = progress;
        if (InstallProgress != null && InstallUpdate.Status != null) InstallUpdate.Status = null;
        if (InstallProgress is null && InstallUpdate.Status is null) InstallUpdate.Status = MitevexStatusCode.OK;
    }

    private void InstallProgressPool_ProgressChanged(Guid packageId, InstallProgressDto? progress)
    {
        // Events come from whichever thread updated the pool, which for command progress is a
        // thread-pool thread, so handling moves synchronously onto the UI thread before bound
        // properties change.
        if (!App.Current.Dispatcher.CheckAccess())
        {
            App.Current.Dispatcher.Invoke(InstallProgressPool_ProgressChanged, packageId, progress);
            return;
        }

        // Only this card's own package changes its progress display. Any package's change can flip
        // AnyInstalling, though, so all three commands re-evaluate CanExecute every time.
        if (InstallPackage?.PackageId == packageId)
        {
            UpdateProgress(progress);
        }

        InstallUpdate.Command.NotifyCanExecuteChanged();
        ModifyApp.Command.NotifyCanExecuteChanged();
        UninstallApp.Command.NotifyCanExecuteChanged();
    }

    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Shell execution hands the URI to the system's default handler, and marking the event
        // handled stops further routing.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// Only managed cleanup is needed, which is removing the static event subscription.
    /// </summary>
    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            InstallProgressPool.ProgressChanged -= InstallProgressPool_ProgressChanged;

        }
    }

    /// <summary>
    /// Static and internal, so other code can show the same message. It moves onto the UI thread
    /// and shows the box only when the main window is loaded, activating that window first.
    /// </summary>
    internal static void ShowUnknownProcedureVersionMessage()
    {
        if (!App.Current.Dispatcher.CheckAccess())
        {
            App.Current.Dispatcher.Invoke(ShowUnknownProcedureVersionMessage);
            return;
        }

        if (App.Current.MainWindow != null && App.Current.MainWindow.IsLoaded)
        {
            App.Current.MainWindow.Activate();
            MessageBox.Show("The installation package is using an unknown AIP procedure version.\nPlease update CYRETIX to the latest version and then try again. If that does not work, re-install CYRETIX from the Obsafen website.\nIf you are still experiencing issues, please contact Obsafen support.", "Obsafen Software Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
