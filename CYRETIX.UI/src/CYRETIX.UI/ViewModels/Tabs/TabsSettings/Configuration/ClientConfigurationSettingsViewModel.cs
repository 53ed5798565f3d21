/*
 * Exposes three commands that connect the client to a parent server: one from a URI string, one
 * from a network configuration object and one from an integer connection code. Each command passes
 * its argument to _requests.ConnectToParentAsync. After it runs, its postExecutions step calls
 * GetCyretixState with IsUserDriven set, so state is fetched again after the connect attempt. The
 * bound fields raise CanExecuteChanged on their matching command, so the view re-checks the
 * command as the user edits them.
 */
using MITEVEX.Common.Models;
using MITEVEX.Common.Enums;
using CYRETIX.UI.Commands;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;

namespace CYRETIX.UI.ViewModels.Tabs.TabsSettings.Configuration
{
    /// <summary>
    /// View model for the client's configuration settings.
    /// </summary>
    public partial class ClientConfigurationSettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Each change re-queries ConnectToParentWithConnectionCodeCommand, whose CyretixCommand is
        /// built without a canExecute delegate.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectToParentWithConnectionCodeCommand))]
        private int _connectionCode;
        /// <summary>
        /// Host and port both re-query the URI command, whose canExecute checks only that the
        /// passed string is not null.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectToParentWithUriCommand))]
        private string _parentUriHost = "";
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectToParentWithUriCommand))]
        private string _parentUriPort = "";

        public CyretixCommand<string, object?> ConnectToParentWithUri { get; }
        public CyretixCommand<NetworkConfigurationDto, object?> ConnectToParentWithNetworkConfiguration { get; }
        public CyretixCommand<int, object?> ConnectToParentWithConnectionCode { get; }

        /// <summary>
        /// Only the connection-code and URI commands get IAsyncRelayCommand properties; the
        /// network-configuration command is reached through its CyretixCommand.
        /// </summary>
        public IAsyncRelayCommand ConnectToParentWithConnectionCodeCommand => ConnectToParentWithConnectionCode.Command;
        public IAsyncRelayCommand ConnectToParentWithUriCommand => ConnectToParentWithUri.Command;

        public ClientConfigurationSettingsViewModel()
        {
            // Each execute delegate returns a pair whose first item is null and whose second is
            // the awaited connect result.
            ConnectToParentWithUri = new CyretixCommand<string, object?>(
                nameOfAction: "connecting to the CYRETIX server with a URL",
                execute: async (parentUri, options) =>
                    (null, await _requests.ConnectToParentAsync(parentUri)),
                canExecute: (uri) => uri != null,
                postExecutions: (_) => GetCyretixState.ExecuteAsync(new() { IsUserDriven = true }, null));

            ConnectToParentWithNetworkConfiguration = new CyretixCommand<NetworkConfigurationDto, object?>(
                nameOfAction: "connecting to the CYRETIX server with it's network configuration",
                execute: async (networkConfig, options) =>
                    (null, await _requests.ConnectToParentAsync(networkConfig)),
                postExecutions: (_) => GetCyretixState.ExecuteAsync(new() { IsUserDriven = true }, null));

            ConnectToParentWithConnectionCode = new CyretixCommand<int, object?>(
                nameOfAction: "connecting to the CYRETIX server with a connection code",
                execute: async (connectionCode, options) =>
                    (null, await _requests.ConnectToParentAsync(connectionCode)),
                postExecutions: (_) => GetCyretixState.ExecuteAsync(new() { IsUserDriven = true }, null));
        }
    }
}
