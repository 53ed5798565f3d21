/*
 * Registers one shared ICyretixRequests per container, which CyretixRequestService.Create builds
 * from the given product id and the provider on first resolve.
 */
using CYRETIX.Interop.Http;
using CYRETIX.Interop.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.Interop.Extensions;

public static class ServiceProviderExtensions
{
    public static IServiceCollection AddCyretixServices(IServiceCollection services, int productId)
        => services.AddSingleton<ICyretixRequests>(p => CyretixRequestService.Create(productId, p));
}
