using System.Windows;
using CYRETIX.UI.ViewModels;
using CYRETIX.UI.ViewModels.Components;
using CYRETIX.UI.ViewModels.Tabs;
using Microsoft.Extensions.DependencyInjection;

namespace CYRETIX.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        var tabControlPane = new TabControlPaneViewModel
        {
            TabItems =
            [
                new DeferredTabItemViewModel("Software", () => App.Current.Services.GetRequiredService<SoftwareViewModel>()),
                new DeferredTabItemViewModel("Information", () => App.Current.Services.GetRequiredService<InformationViewModel>()),
                new DeferredTabItemViewModel("Support", () => App.Current.Services.GetRequiredService<SupportViewModel>()),
                new DeferredTabItemViewModel("Settings", () => App.Current.Services.GetRequiredService<SettingsViewModel>()),
            ]
        };
        DataContext = tabControlPane;
        Closed += (_, _) => tabControlPane.Dispose();
    }
}
