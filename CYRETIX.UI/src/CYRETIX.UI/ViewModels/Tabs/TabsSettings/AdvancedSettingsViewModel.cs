/*
 * Edits the hostname and TCP port in two text fields, each with a Save and a Discard command. Each
 * setting keeps three values: the read-only default, the last saved value (`_current…`), and the
 * value being edited. A setting that matches its default is stored as null, so null means "use the
 * default". Both Save commands ask for confirmation on the UI dispatcher and write through
 * `CyretixRegistry`, and the TCP port is range-checked first. The class also watches
 * `GetCyretixState.Status` so the start-service command can re-evaluate whether it can run.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using CYRETIX.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRETIX.UI.ViewModels.Tabs.TabsSettings;

public partial class AdvancedSettingsViewModel : BaseViewModel
{
    #region Fields
    /// <summary>
    /// Last saved hostname, or null when it is the default; Discard restores it.
    /// </summary>
    private string _currentHostname;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveHostnameCommand), nameof(DiscardHostnameCommand))]
    private string _hostname;

    /// <summary>
    /// Last saved port as text, or null when it is the default port.
    /// </summary>
    private string _currentTcpPort;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveTcpPortCommand), nameof(DiscardTcpPortCommand))]
    private string _tcpPort;
    #endregion

    #region Properties
    #region Hostname
    public string DefaultHostname { get; }
    /// <summary>
    /// Enables both hostname commands; the generated setter re-queries them on every edit.
    /// </summary>
    public bool HostnameChanged => HasChanged(Hostname, _currentHostname, DefaultHostname);
    public RelayCommand SaveHostnameCommand { get; }
    public RelayCommand DiscardHostnameCommand { get; }
    #endregion

    #region TCP Port
    public string DefaultTcpPort { get; }
    public bool TcpPortChanged => HasChanged(TcpPort, _currentTcpPort, DefaultTcpPort);
    public RelayCommand SaveTcpPortCommand { get; }
    public RelayCommand DiscardTcpPortCommand { get; }
    #endregion
    #endregion

    #region Methods
    /// <summary>
    /// Maps null, empty and whitespace to the empty string and trims anything else, so " host "
    /// becomes "host".
    /// </summary>
    private static string Normalize(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    private static bool AreDifferent(string value, string current)
    {
        // Compares normalized text ignoring case, so "MyHost " and "myhost" count as the same
        // value and null equals "".
        return !string.Equals(Normalize(value), Normalize(current), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An edit counts only if the text differs and at least one side is not the default. With
    /// default "localhost", a saved null and an edited "LOCALHOST" both mean the default, so
    /// nothing has changed.
    /// </summary>
    private static bool HasChanged(string value, string current, string defaultValue)
        => AreDifferent(value, current) && (!IsDefaultValue(value, defaultValue) || !IsDefaultValue(current, defaultValue));

    private static bool IsDefaultValue([NotNullWhen(false)] string value, string defaultValue)
    {
        // Blank text and text equal to the default, ignoring case, both count as the default; a
        // false result guarantees `value` is non-null.
        return string.IsNullOrWhiteSpace(value) || !AreDifferent(value, defaultValue);
    }

    private static string DisplayValue(string value, string defaultValue)
    {
        return IsDefaultValue(value, defaultValue) ? $"{defaultValue} (default)" : value;
    }

    private static string ValueUnlessDefault(string value, string defaultValue)
    {
        // Turns a default value into null, which is how the default is stored and sent to the
        // registry.
        return IsDefaultValue(value, defaultValue) ? null : value;
    }
    #endregion

    #region Constructor
    public AdvancedSettingsViewModel()
	{
        #region Hostname
        DefaultHostname = Normalize(CyretixEnvironment.Hosting.DefaultHostname);
        // Sets the backing fields directly, so no change notification is raised during
        // construction and both values start equal.
        _hostname = _currentHostname = ValueUnlessDefault(Normalize(CyretixEnvironment.Hosting.Hostname), DefaultHostname);
        SaveHostnameCommand = new RelayCommand(() =>
        {
            try
            {
                // A value equal to the default becomes null here, so saving the default clears the
                // stored hostname.
                var hostname = ValueUnlessDefault(Normalize(Hostname), DefaultHostname);
                var confirm = App.Dispatcher.Invoke(() =>
                {
                    if (System.Windows.Application.Current.MainWindow is null || !System.Windows.Application.Current.MainWindow.IsLoaded)
                    {
                        // Without a loaded main window there is no dialog, so the change counts as
                        // declined and nothing is written.
                        return false;
                    }
                    else
                    {
                        System.Windows.Application.Current.MainWindow.Activate();
                        return System.Windows.MessageBox.Show(
                            $"The CYRETIX hostname will be changed: {DisplayValue(_currentHostname, DefaultHostname)} → {DisplayValue(hostname, DefaultHostname)}" +
                            "\n\nThe computer must be restarted for the new hostname to take effect." +
                            "\n\nWould you like to continue?",
                            "Confirm Change",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Information,
                            System.Windows.MessageBoxResult.No) is System.Windows.MessageBoxResult.Yes;
                    }
                });
                if (!confirm)
                {
                    return;
                }

                // Writes the setting (null for the default) before the view model's own state is
                // updated.
                CyretixRegistry.SetHostname(hostname);

                Hostname = hostname;
                // `Hostname` is assigned before `_currentHostname`, so the notification its setter
                // raises still sees the old saved value.
                _currentHostname = hostname;
            }
            finally
            {
                // Runs after both fields are updated, and also after a cancel or an exception, so
                // the buttons end up showing the final state.
                SaveHostnameCommand.NotifyCanExecuteChanged();
                DiscardHostnameCommand.NotifyCanExecuteChanged();
            }
        }, () => HostnameChanged);
        DiscardHostnameCommand = new RelayCommand(
            () => Hostname = _currentHostname,
            () => HostnameChanged);
        #endregion

        #region TCP Port
        DefaultTcpPort = Normalize(CyretixEnvironment.Hosting.DefaultTcpPort.ToString());
        _tcpPort = _currentTcpPort = ValueUnlessDefault(Normalize(CyretixEnvironment.Hosting.TcpPort.ToString()), DefaultTcpPort);
        SaveTcpPortCommand = new RelayCommand(() =>
        {
            try
            {
                var tcpPort = ValueUnlessDefault(Normalize(TcpPort), DefaultTcpPort);
                // Used only when a non-default port was typed; the null branch never reads it.
                ushort tcpPortValue = 1;
                // Skipped for the default (null). "80" fails the 1024 lower bound, and "abc" or
                // "70000" fail `ushort.TryParse`, so each of them gets the error dialog.
                if (tcpPort is not null && (!ushort.TryParse(tcpPort, out tcpPortValue) || tcpPortValue < 1024 || tcpPortValue > 65535))
                {
                    App.Current.Dispatcher.Invoke(() =>
                    {
                        if (System.Windows.Application.Current.MainWindow is null || !System.Windows.Application.Current.MainWindow.IsLoaded)
                        {
                            return;
                        }
                        else
                        {
                            System.Windows.Application.Current.MainWindow.Activate();
                            System.Windows.MessageBox.Show(
                                $"The provided TCP port '{tcpPort}' is invalid." +
                                "\nIt must be a number between 1024 and 65535.",
                                "Error",
                                System.Windows.MessageBoxButton.OK,
                                System.Windows.MessageBoxImage.Error,
                                System.Windows.MessageBoxResult.OK);
                        }
                    });
                    // An invalid port is neither saved nor cleared; the edited text stays so it
                    // can be corrected.
                    return;
                }

                var confirm = App.Dispatcher.Invoke(() =>
                {
                    if (System.Windows.Application.Current.MainWindow is null || !System.Windows.Application.Current.MainWindow.IsLoaded)
                    {
                        return false;
                    }
                    else
                    {
                        System.Windows.Application.Current.MainWindow.Activate();
                        return System.Windows.MessageBox.Show(
                            $"The CYRETIX TCP host port will be changed: {DisplayValue(_currentTcpPort, DefaultTcpPort)} → {DisplayValue(tcpPort, DefaultTcpPort)}" +
                            "\n\nThe computer must be restarted for the new host port to take effect." +
                            "\nIf there are any CYRETIX clients connected to this machine, they will need to be reconnected." +
                            "\n\nWould you like to continue?",
                            "Confirm Change",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Information,
                            System.Windows.MessageBoxResult.No) is System.Windows.MessageBoxResult.Yes;
                    }
                });
                if (!confirm)
                {
                    return;
                }

                // Sends the parsed number, or null to restore the default port.
                CyretixRegistry.SetTcpPort(tcpPort is not null ? tcpPortValue : null);

                // Stores the normalized text, so " 5000 " is shown as "5000" after saving.
                TcpPort = tcpPort;
                _currentTcpPort = tcpPort;
            }
            finally
            {
                SaveTcpPortCommand?.NotifyCanExecuteChanged();
                DiscardTcpPortCommand?.NotifyCanExecuteChanged();
            }
        }, () => TcpPortChanged);
        DiscardTcpPortCommand = new RelayCommand(
            () => TcpPort = _currentTcpPort,
            () => TcpPortChanged);
        #endregion

        // Unsubscribed in `DisposeResources`.
        GetCyretixState.PropertyChanged += GetCyretixState_PropertyChanged;
    }
    #endregion

    #region Event Handler
    private void GetCyretixState_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(GetCyretixState.Status))
        {
            // The start-service command depends on the current state, so it is re-queried whenever
            // the status changes.
            AppCommands.StartService.Command.NotifyCanExecuteChanged();
        }
    }
    #endregion

    #region Methods
    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            GetCyretixState.PropertyChanged -= GetCyretixState_PropertyChanged;
        }
    }
    #endregion
}
