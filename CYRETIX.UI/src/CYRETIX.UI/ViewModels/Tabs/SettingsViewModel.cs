/*
 * Builds the settings tab list: Configuration and Advanced always, plus a Debug tab added or
 * removed as the shared state's SupportMode changes. Tab contents are created lazily from the
 * app's service container. Configuration and Debug go through a conditional factory that chooses
 * between the settings view and a disconnected view using GetCyretixState. The constructor
 * subscribes to state changes and replays one SupportMode change so the starting tabs match the
 * current mode. Disposal unsubscribes and disposes the tabs.
 */
using CYRETIX.UI.Factories;
using CYRETIX.UI.Models;
using CYRETIX.UI.ViewModels.Components;
using CYRETIX.UI.ViewModels.Tabs.TabsSettings;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs;

public partial class SettingsViewModel : BaseViewModel
{
    #region Member Declaration

    private readonly ObservableCyretixState _state;

    #endregion

    #region Bindable Properties

    [ObservableProperty] public partial ObservableCollection<DeferredTabItemViewModel> TabItems { get; set; }
    /// <summary>
    /// Kept as one instance outside the list so that the same object can be found, removed and
    /// added again.
    /// </summary>
    private readonly DeferredTabItemViewModel _debugTab;

    #endregion

    #region Constructor

    public SettingsViewModel(
        IConditionalViewModelFactory conditionalViewModelFactory
    )
    {
        _state = State;

        _debugTab = new DeferredTabItemViewModel("Debug",
            () => conditionalViewModelFactory.Create(
                App.Current.Services.GetRequiredService<DebugSettingsViewModel>(),
                App.Current.Services.GetRequiredService<DisconnectedViewModel>(),
                GetCyretixState)
        );
        TabItems =
        [
            new DeferredTabItemViewModel("Configuration", () => conditionalViewModelFactory.Create(
                App.Current.Services.GetRequiredService<ConfigurationSettingsViewModel>(),
                App.Current.Services.GetRequiredService<DisconnectedViewModel>(),
                GetCyretixState)),
            new DeferredTabItemViewModel("Advanced", () => App.Current.Services.GetRequiredService<AdvancedSettingsViewModel>())
        ];

        State.PropertyChanged += State_PropertyChanged;
        // Without this call, the Debug tab would only appear after SupportMode first changes.
        State_PropertyChanged(this, new PropertyChangedEventArgs(nameof(ObservableCyretixState.SupportMode)));
    }

    private void State_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ObservableCyretixState.SupportMode))
        {
            bool contains = TabItems.Contains(_debugTab);
            // The Contains check stops the Debug tab from being added twice.
            if (_state.SupportMode && !contains)
                TabItems.Add(_debugTab);
            else if (!_state.SupportMode & contains)
                TabItems.Remove(_debugTab);
        }
    }

    #endregion

    #region Disposable

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            _state.PropertyChanged -= State_PropertyChanged;
            foreach (DeferredTabItemViewModel tabItem in TabItems) tabItem.Dispose();
            _debugTab.Dispose();
        }
    }

    #endregion
}
