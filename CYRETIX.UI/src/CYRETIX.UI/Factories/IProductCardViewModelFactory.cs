using MITEVEX.Common.Models;
using CYRETIX.UI.ViewModels.Components;

namespace CYRETIX.UI.Factories;

public interface IProductCardViewModelFactory
{
    ProductCardViewModel Create(ProductVersionDto release, bool requiresLicense, bool hasLicense, bool licenseValid);
}

public class ProductCardViewModelFactory : IProductCardViewModelFactory
{
    public ProductCardViewModel Create(ProductVersionDto release, bool requiresLicense, bool hasLicense, bool licenseValid)
        => new(release, requiresLicense, hasLicense, licenseValid);
}
