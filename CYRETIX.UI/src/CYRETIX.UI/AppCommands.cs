using CYRETIX.Interop.Enums;
using CYRETIX.Interop.Interfaces;
using CYRETIX.UI.Commands;
using MITEVEX.Common.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.UI;

/// <summary>
/// The commands the whole UI shares: the CYRETIX state, its reset, the product versions and starting the service.
/// </summary>
public static class AppCommands
{
    private static ICyretixUiRequests Requests => App.Current.Services.GetRequiredService<ICyretixUiRequests>();

    public static CyretixCommand<object?, object?> GetCyretixState { get; } = new("refreshing the CYRETIX state", async (_, options) =>
    {
        var (state, status) = await Requests.GetCyretixStateAsync();
        if (state is not null) App.Current.State.Update(state);
        return (null, status);
    });

    public static CyretixCommand<CyretixResetOptions, object?> ResetCyretix { get; } = new("resetting CYRETIX", async (resetOptions, options) =>
    {
        var (state, status) = await Requests.ResetCyretixAsync(resetOptions);
        if (state is not null) App.Current.State.Update(state);
        return (null, status);
    });

    public static CyretixCommand<bool, object?> GetProductVersions { get; } = new("checking for updates", async (propagate, options) =>
    {
        var (productVersions, status) = await Requests.GetProductVersionsAsync(propagate);
        if (productVersions is not null) App.Current.State.ProductVersions = productVersions;
        return (null, status);
    });

    /// <summary>
    /// Starts the CYRETIX service (restarts it first when the parameter is true), waits until it answers and refreshes the state.
    /// </summary>
    public static CyretixCommand<bool, object?> StartService { get; } = new("starting the service", async (restart, options) =>
    {
        if (restart)
        {
            var restartStatus = await Requests.Restart(TimeSpan.Zero);
            if (restartStatus.IsErrorCode()) return (null, restartStatus);
            await Task.Delay(TimeSpan.FromSeconds(3));
        }

        var status = await App.Current.Services.GetRequiredService<ICyretixRequests>().StartCyretixAsync();
        await GetCyretixState.ExecuteAsync(null);
        return (null, status);
    }, _ => GetCyretixState.Status is not null);
}
