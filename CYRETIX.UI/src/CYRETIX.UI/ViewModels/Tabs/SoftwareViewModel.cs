using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Models;
using MITEVEX.Common.Models.Licensing;
using CYRETIX.UI.Factories;
using CYRETIX.UI.Models;
using CYRETIX.UI.ViewModels.Components;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs;

public partial class SoftwareViewModel : BaseViewModel
{
    #region Member Declaration

    private readonly IProductCardViewModelFactory _cardFactory;

    #endregion

    #region Bindable Properties

    [ObservableProperty]
    public partial IEnumerable<ProductCardViewModel>? ProductCards { get; set; }

    [ObservableProperty]
    public partial ProductCardViewModel? SelectedProductCard { get; set; }

    [ObservableProperty]
    public partial bool IsManaged { get; set; }

    #endregion

    #region Constructor

    public SoftwareViewModel(IProductCardViewModelFactory cardFactory)
    {
        _cardFactory = cardFactory;

        State.PropertyChanged += State_PropertyChanged;

        RefreshProductCards();
    }

    // This is a clean-up process that should satisfy the following needs:
    // 1. All licensed products with the same product, install package versions should only be available.
    // 2. For the latest released product, non-license sensitive, install package versions with the same product id should only be available. 
    #endregion

    #region Methods

    private void RefreshProductCards()
    {
        int? selectedProductId = SelectedProductCard?.Product.ProductId;
        List<ProductVersionDto> releases = State.ProductVersions
            .Where(r =>
                r.Product.Status is MITEVEX.Common.Enums.Status.Generalavailability
                    or MITEVEX.Common.Enums.Status.Retired)
            .ToList();

        // First, we start with products that are PUBLISHED and marked as MANAGED.
        var managedRules = releases
            .Where(r => r.Product.IsManageable)
            .SelectMany(r => r.ManagementRules)
            .Distinct();
        IsManaged = managedRules.Any();

        foreach (var releasesGroup in releases.GroupBy(r => r.Product.ProductId)
                     .ToDictionary(g => g.Key, g => g.ToList()))
        {
            int productId = releasesGroup.Key;

            // Check if the management rules for this specific product.
            if (releasesGroup.Value.Count != 1)
            {
                var productRules = managedRules.Where(r => r.ProductId == productId);
                if (!productRules.Any())
                {
                    Cleanup();
                    continue;
                }

                IEnumerable<Version> expectedVersions = productRules
                    .Select(r => r.Version)
                    .Distinct();
                ProductVersionDto? selected = releasesGroup.Value
                    .Where(r => expectedVersions.Contains(r.InstallPackage?.Version))
                    .MaxBy(r => r.ReleaseDateTimeUtc);
                if (selected != null)
                    ClearMisses(selected);
                else
                    Cleanup();
                continue;

                void ClearMisses(ProductVersionDto selected)
                {
                    foreach (ProductVersionDto release in releasesGroup.Value)
                        if (release != selected)
                            releases.Remove(release);
                }

                void Cleanup()
                {
                    ClearMisses(releasesGroup.Value.MaxBy(r => r.ReleaseDateTimeUtc));
                }
            }
        }

        var productCardCollection = new List<ProductCardViewModel>();
        var licenseValidationMaps = releases
            .Where(r => r.LicenseValidationMap is not null)
            .Select(r => r.LicenseValidationMap!)
            .Distinct();
        var productLicenses = releases.SelectMany(r => r.ProductLicenses).Distinct();
        var productLicenseExtensions = releases
            .SelectMany(r => r.LicenseExtensions)
            .Distinct();

        foreach (ProductVersionDto release in releases)
        {
            LicenseValidationMapDto? licenseValidationMap = licenseValidationMaps
                .FirstOrDefault(v => v.ProductId == release.Product.ProductId);
            bool productIsLicensed =
                licenseValidationMap is not null; // Refers to bit 2, which indicates the product is LICENSED.
            IEnumerable<ProductLicenseDto> relevantProductLicenses =
                licenseValidationMap?.GetRelevantLicenses(productLicenses) ??
                Array.Empty<ProductLicenseDto>();
            bool productHasValidLicenses =
                relevantProductLicenses.Any(); // Refers to bit 1, which indicates whether there are valid, non-expired licenses on the client machine.
            bool productIsValidlyLicensed =
                licenseValidationMap is not null && licenseValidationMap.IsLicensed(productLicenses,
                    productLicenseExtensions);
            bool isLicensedAndValid = productHasValidLicenses &&
                                      productIsValidlyLicensed; // This is bit 1 and then AND with bit 3, meaning its licensed and is valid, which means we can show items fully. 

            bool isUnlicensedButInstalled = release.Product.LocalInstalledVersion is not null ||
                                            release.Product.LocalHistoryVersion is not null;
            // This means if it's not licensed or if its licensed but licensed and valid, or if its licensed but invalid, but there's an installed version, then show it.
            if (!productIsLicensed || isLicensedAndValid || isUnlicensedButInstalled)
            {
                if (productIsLicensed && !isLicensedAndValid)
                    release.InstallPackage = null;

                productCardCollection.Add(_cardFactory.Create(
                    release,
                    productIsLicensed,
                    productHasValidLicenses,
                    productIsValidlyLicensed));
            }
        }

        if (ProductCards != null)
            foreach (ProductCardViewModel productCard in ProductCards)
                productCard.Dispose();
        ProductCards = productCardCollection
            .OrderByDescending(productCard => productCard.InstalledAndUpgradeAvailable)
            .ThenByDescending(productCard => productCard.ProductIsInstalled)
            .ThenBy(productCard => productCard.Product.Name)
            .ToList();

        SelectedProductCard = ProductCards?.FirstOrDefault(pv => pv.Product.ProductId ==
                                                                 selectedProductId) ??
                              ProductCards?.FirstOrDefault(pv => pv.InstalledAndUpgradeAvailable);
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ObservableCyretixState.ProductVersions))
            RefreshProductCards();
    }

    #endregion

    #region Disposable

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            State.PropertyChanged -= State_PropertyChanged;
            if (ProductCards != null)
                foreach (ProductCardViewModel productCard in ProductCards)
                    productCard.Dispose();
        }
    }

    #endregion
}
