using System.Windows;
using CYRETIX.Common.Communication;
using CYRETIX.Interop.Extensions;
using CYRETIX.UI.Factories;
using CYRETIX.UI.Ipc;
using CYRETIX.UI.Models;
using CYRETIX.UI.Resources;
using CYRETIX.UI.ViewModels;
using CYRETIX.UI.ViewModels.Tabs;
using CYRETIX.UI.ViewModels.Tabs.TabsSettings;
using CYRETIX.UI.ViewModels.Tabs.TabsSettings.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace CYRETIX.UI;

public partial class App : Application
{
    public static new App Current => (App)Application.Current;

    public IServiceProvider Services { get; }
    public ObservableCyretixState State { get; } = new();

    public App()
    {
        Services = new ServiceCollection()
            .AddCyretixServices(1)
            .AddSingleton<IConditionalViewModelFactory, ConditionalViewModelFactory>()
            .AddSingleton<IProductCardViewModelFactory, ProductCardViewModelFactory>()
            .AddTransient<SoftwareViewModel>()
            .AddTransient<InformationViewModel>()
            .AddTransient<SupportViewModel>()
            .AddTransient<SettingsViewModel>()
            .AddTransient<ConfigurationSettingsViewModel>()
            .AddTransient<ServerConfigurationSettingsViewModel>()
            .AddTransient<ClientConfigurationSettingsViewModel>()
            .AddTransient<AdvancedSettingsViewModel>()
            .AddTransient<DebugSettingsViewModel>()
            .AddTransient<DisconnectedViewModel>()
            .BuildServiceProvider();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        InstallProgressPool.Logger = Log.Logger;

        ObsafenBranding.SetAccentColorByRole();
        State.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ObservableCyretixState.CyretixRole))
                ObsafenBranding.SetAccentColorByRole(State.CyretixRole);
        };

        // The pipes are served while the UI runs; the window opens when asked (CYRETIX starts the UI hidden otherwise).
        UiIpcHosts.Start();
        if (e.Args.Contains(CyretixWindowsCommunication.ShowUIArgument))
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
            _ = AppCommands.GetCyretixState.ExecuteAsync(null);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UiIpcHosts.Stop();
        base.OnExit(e);
    }

    public void ShutdownThreadSafe() => Dispatcher.Invoke(() => Shutdown());
}
