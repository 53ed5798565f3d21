/*
 * Holds a bindable list of deferred tab items for a tab pane, and disposes each item when the view
 * model releases managed resources.
 */
using System.Collections.Generic;
using CYRETIX.UI.ViewModels.Components;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels;

public partial class TabControlPaneViewModel : BaseViewModel
{
    #region Bindable Properties

    [ObservableProperty]
    public partial List<DeferredTabItemViewModel> TabItems { get; set; }

    #endregion

    #region Disposable

    /// <summary>
    /// Tab items are disposed only on the managed path, in list order.
    /// </summary>
    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            foreach (DeferredTabItemViewModel tabItem in TabItems) tabItem.Dispose();
        }
    }

    #endregion
}
