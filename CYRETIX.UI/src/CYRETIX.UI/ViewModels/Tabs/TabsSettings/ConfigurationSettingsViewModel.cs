/*
 * Chooses which configuration page to show, server or client, from the current role, and shows a
 * busy message while the state is being refreshed or reset. The role and configured flag from
 * `State` set the selected option and whether it can be changed. A change to the option raises
 * this object's own `PropertyChanged`, which swaps the displayed page. Both pages are resolved
 * once from the service container and reused.
 */
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using MITEVEX.Common.Enums;
using CYRETIX.Interop.Enums;
using CYRETIX.UI.ViewModels.Tabs.TabsSettings.Configuration;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.UI.ViewModels.Tabs.TabsSettings;

public partial class ConfigurationSettingsViewModel : BaseViewModel
{
    #region Fields
    /// <summary>
    /// The two option strings the view selects between, used as `switch` patterns below.
    /// </summary>
    public const string _serverOption = "Server";
    public const string _clientOption = "Client";

    [ObservableProperty]
    private string _selectedOption;
    [ObservableProperty]
    private bool _isEnabled;
    private readonly ServerConfigurationSettingsViewModel _serverConfigPage;
    private readonly ClientConfigurationSettingsViewModel _clientConfigPage;
    [ObservableProperty]
    private BaseViewModel _selectedConfigPage;
    #endregion

    #region Properties
    /// <summary>
    /// Exposes the full reset set as a property on the view model.
    /// </summary>
    public static CyretixResetOptions ResetOptions_All => CyretixResetOptions.All;
    [ObservableProperty]
    [NotNull]
    private string? _busyContent = string.Empty;
    #endregion

    #region Constructor
    public ConfigurationSettingsViewModel()
    {
        _serverConfigPage = App.Current.Services.GetRequiredService<ServerConfigurationSettingsViewModel>();
        _clientConfigPage = App.Current.Services.GetRequiredService<ClientConfigurationSettingsViewModel>();

        // Both objects share one handler; because `nameof(GetCyretixState.Status)` is just
        // "Status", a change to `ResetCyretix.Status` also reaches the handler.
        GetCyretixState.PropertyChanged += Status_PropertyChanged;
        ResetCyretix.PropertyChanged += Status_PropertyChanged;
        UpdateBusyContent();

        State.PropertyChanged += State_PropertyChanged;
        UpdateSelection();
        // This subscribes after `UpdateSelection` has already set the option, so the next line
        // sets the first page by hand.
        PropertyChanged += ConfigurationSettingsViewModel_PropertyChanged;
        UpdateSelectedConfigurationPage();
    }
    #endregion

    #region Methods
    private void UpdateBusyContent()
    {
        // A null status is treated as busy. Refreshing is checked first, so it wins when both are
        // null, and the text is empty only when both statuses have a value.
        if (GetCyretixState.Status is null)
        {
            BusyContent = "Refreshing the state...";
        }
        else if (ResetCyretix.Status is null)
        {
            BusyContent = "Resetting the configuration...";
        }
        else
        {
            BusyContent = string.Empty;
        }
    }

    private void Status_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GetCyretixState.Status))
        {
            UpdateBusyContent();
        }
    }

    private void UpdateSelection()
    {
        // The choice can be changed only while `IsConfigured` is exactly false.
        IsEnabled = State.IsConfigured is false;
        // Main and Host both use the server page, Updater uses the client page, and any other role
        // selects nothing.
        SelectedOption = State.CyretixRole switch
        {
            CyretixRole.Main => _serverOption,
            CyretixRole.Host => _serverOption,
            CyretixRole.Updater => _clientOption,
            _ => null,
        };
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(State.CyretixRole) or nameof(State.IsConfigured))
        {
            UpdateSelection();
        }
    }

    private void UpdateSelectedConfigurationPage()
    {
        // An unknown or null option clears the page.
        SelectedConfigPage = SelectedOption switch
        {
            _serverOption => _serverConfigPage,
            _clientOption => _clientConfigPage,
            _ => null
        };
    }

    private void ConfigurationSettingsViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SelectedOption))
        {
            UpdateSelectedConfigurationPage();
        }
    }

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            State.PropertyChanged -= State_PropertyChanged;
            GetCyretixState.PropertyChanged -= Status_PropertyChanged;
            ResetCyretix.PropertyChanged -= Status_PropertyChanged;
            PropertyChanged -= ConfigurationSettingsViewModel_PropertyChanged;
        }
    }
    #endregion
}
