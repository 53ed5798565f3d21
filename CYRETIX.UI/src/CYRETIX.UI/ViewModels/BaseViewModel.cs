using CYRETIX.Interop.Enums;
using CYRETIX.Interop.Interfaces;
using CYRETIX.UI.Commands;
using CYRETIX.UI.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.UI.ViewModels;

public abstract class BaseViewModel : ObservableObject, IDisposable
{
    private bool _disposed;

    protected readonly ICyretixUiRequests _requests = App.Current.Services.GetRequiredService<ICyretixUiRequests>();

    // Lets the views' "App.Dispatcher" find the application instance.
    protected App App => App.Current;

    // One state and one set of state commands, shared by every view model.
    public ObservableCyretixState State => App.Current.State;
    public CyretixCommand<object?, object?> GetCyretixState => AppCommands.GetCyretixState;
    public CyretixCommand<CyretixResetOptions, object?> ResetCyretix => AppCommands.ResetCyretix;
    public CyretixCommand<bool, object?> GetProductVersions => AppCommands.GetProductVersions;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        DisposeResources(true);
        GC.SuppressFinalize(this);
    }

    public virtual void DisposeResources(bool includeManaged)
    {
    }
}
