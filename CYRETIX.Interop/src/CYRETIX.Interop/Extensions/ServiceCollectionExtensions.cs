using CYRETIX.Common.Communication;
using CYRETIX.Interop.Http;
using CYRETIX.Interop.Interfaces;
using Microsoft.Extensions.DependencyInjection;


namespace CYRETIX.Interop.Extensions
{
    public static class ServiceCollectionExtensions
    {
		/// <summary>
		/// Adds the predefined services that are required to interact with AbsoluteManager
		/// </summary>
		/// <param name="services">The service collection to add the services to.</param>
		/// <param name="productId">The ID of the product to create instances of WebRequest for.</param>
		/// <returns>The service collection with the added services</returns>
		public static IServiceCollection AddCyretixServices(this IServiceCollection services, int productId)
        {
            services.AddSingleton<ICyretixCommunication, CyretixWindowsCommunication>();
            services.AddSingleton<ICyretixRequests>((provider) => CyretixRequestService.Create(productId, provider));
            services.AddSingleton(provider => (ICyretixUiRequests)provider.GetRequiredService<ICyretixRequests>());
            return services;
        }
    }
}
