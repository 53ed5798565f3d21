/*
 * Holds the debug settings: flags that make up a reset option set, the hostname and TCP port for
 * display, and a command that restarts the service. Changing any of the three flags raises
 * `PropertyChanged`, and the handler rebuilds `ResetOptions` from them. The hostname and port are
 * read once, at construction.
 */
using System.ComponentModel;
using CYRETIX.Common;
using CYRETIX.Interop.Enums;
using CYRETIX.UI.Commands;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs.TabsSettings;

public partial class DebugSettingsViewModel : BaseViewModel
{
    #region Fields
    [ObservableProperty]
    private bool _includeProducts = true;
    [ObservableProperty]
    private bool _includeLicenses = true;
    [ObservableProperty]
    private bool _includeConfiguration;

    [ObservableProperty]
    private CyretixResetOptions _resetOptions;
    #endregion

    #region Properties
    public string Hostname { get; }
    public string TcpPort { get; }

    public CyretixCommand<object?, object?> RestartService { get; }
    #endregion

    #region Constructor
    public DebugSettingsViewModel()
    {
        PropertyChanged += DebugSettingsViewModel_PropertyChanged;
        // Subscribes first, then computes the first value, because the field defaults above raise
        // no notification.
        UpdateResetOptions();

        var cyretixDefaultHostname = CyretixEnvironment.Hosting.DefaultHostname;
        var hostname = CyretixEnvironment.Hosting.Hostname;
        // The comparison uses `==`, so the "(default)" suffix appears only on an exact,
        // case-sensitive match.
        Hostname = hostname == cyretixDefaultHostname ? $"{cyretixDefaultHostname} (default)" : hostname;

        ushort cyretixDefaultTcpPort = CyretixEnvironment.Hosting.DefaultTcpPort;
        var tcpPort = CyretixEnvironment.Hosting.TcpPort;
        TcpPort = tcpPort == cyretixDefaultTcpPort ? $"{cyretixDefaultTcpPort} (default)" : tcpPort.ToString();

        RestartService = new(
            "restarting the service",
            async (_, options) =>
            {
                // Starts the service with `true` and returns the status the start command
                // recorded; whether it can run follows the start command's own `CanExecute(true)`.
                await AppCommands.StartService.ExecuteAsync(true);
                return (null, AppCommands.StartService.Status!.Value);
            },
            _ => AppCommands.StartService.Command.CanExecute(true));
    }
    #endregion

    #region Methods
    private void UpdateResetOptions()
    {
        // CacheOnly is always in the set; each ticked flag adds its option with a bitwise OR.
        var resetOptions = CyretixResetOptions.CacheOnly;
        if (IncludeConfiguration)
        {
            resetOptions |= CyretixResetOptions.Config;
        }
        if (IncludeProducts)
        {
            resetOptions |= CyretixResetOptions.Products;
        }
        if (IncludeLicenses)
        {
            resetOptions |= CyretixResetOptions.Licenses;
        }
        ResetOptions = resetOptions;
    }

    private void DebugSettingsViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(IncludeConfiguration) or nameof(IncludeProducts) or nameof(IncludeLicenses))
        {
            UpdateResetOptions();
        }
    }

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            PropertyChanged -= DebugSettingsViewModel_PropertyChanged;
        }
    }
    #endregion
}
