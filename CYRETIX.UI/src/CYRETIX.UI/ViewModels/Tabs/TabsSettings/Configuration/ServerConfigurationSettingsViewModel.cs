using MITEVEX.Common.Models;
using CYRETIX.UI.Commands;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs.TabsSettings.Configuration
{
    /// <summary>
    /// View model for the server's configuration settings.
    /// </summary>
    public partial class ServerConfigurationSettingsViewModel : BaseViewModel
    {
        [ObservableProperty]
        private int _registrationCode;
        [ObservableProperty]
        private ConnectionCodeDto? _connectionCode;

        public CyretixCommand<int, object?> RegisterWithMitevex { get; }
        public CyretixCommand<object?, object?> GetConnectionCode { get; }
        public CyretixCommand<int, object?> Unregister { get; }

        public ServerConfigurationSettingsViewModel()
        {
            RegisterWithMitevex = new CyretixCommand<int, object?>(
                nameOfAction: "registering with MITEVEX",
                execute: async (registrationCode, options) => (null, await _requests.RegisterWithMitevexAsync(registrationCode)),
                postExecutions: (_) => GetCyretixState.ExecuteAsync(new() { IsUserDriven = true }, null));

            GetConnectionCode = new CyretixCommand<object?, object?>(
                nameOfAction: "requesting a connection code",
                execute: async (_, options) =>
                {
                    var (connectionCode, status) = await _requests.GetConnectionCodeAsync();
                    ConnectionCode = connectionCode;
                    return (null, status);
                });

            Unregister = new CyretixCommand<int, object?>(
                nameOfAction: "removing a registered entity",
                execute: async (clientGlobalId, options) => (null, await _requests.UnregisterAsync(clientGlobalId)),
                postExecutions: (_) => GetCyretixState.ExecuteAsync(new() { IsUserDriven = true }, null));
        }
    }
}
