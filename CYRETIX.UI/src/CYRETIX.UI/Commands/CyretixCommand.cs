using System.Windows;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;

namespace CYRETIX.UI.Commands;

public class CyretixCommandOptions
{
    /// <summary>
    /// The user started the action, so a failure is shown to the user.
    /// </summary>
    public bool IsUserDriven { get; set; }
}

/// <summary>
/// An action against CYRETIX with its last status (null while it runs), bindable through <see cref="Command"/>.
/// </summary>
public partial class CyretixCommand<TParam, TResult> : ObservableObject
{
    private readonly string _nameOfAction;
    private readonly Func<TParam, CyretixCommandOptions, Task<(TResult?, MitevexStatusCode)>> _execute;
    private readonly Func<TParam, Task>? _postExecutions;
    private readonly Action<TParam>? _finalizer;

    [ObservableProperty]
    public partial MitevexStatusCode? Status { get; set; } = MitevexStatusCode.OK;

    public IAsyncRelayCommand<TParam> Command { get; }

    public CyretixCommand(
        string nameOfAction,
        Func<TParam, CyretixCommandOptions, Task<(TResult?, MitevexStatusCode)>> execute,
        Func<TParam, bool>? canExecute = null,
        Func<TParam, Task>? postExecutions = null,
        Action<TParam>? finalizer = null)
    {
        _nameOfAction = nameOfAction;
        _execute = execute;
        _postExecutions = postExecutions;
        _finalizer = finalizer;
        Command = new AsyncRelayCommand<TParam>(
            parameter => ExecuteAsync(new() { IsUserDriven = true }, parameter!),
            parameter => canExecute?.Invoke(parameter!) ?? true);
    }

    public Task ExecuteAsync(TParam parameter) => ExecuteAsync(null, parameter);

    public async Task ExecuteAsync(CyretixCommandOptions? options, TParam parameter)
    {
        options ??= new();
        Status = null;
        try
        {
            var (_, status) = await _execute(parameter, options);
            Status = status;
            if (status.IsErrorCode())
            {
                Log.Warning("An error occurred while {NameOfAction}. Status: {Status}", _nameOfAction, status);
                if (options.IsUserDriven) ShowError(status);
            }

            if (_postExecutions is not null)
            {
                await _postExecutions(parameter);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "An error occurred while {NameOfAction}.", _nameOfAction);
            Status = MitevexStatusCode.Error_Exception;
            if (options.IsUserDriven) ShowError(MitevexStatusCode.Error_Exception);
        }
        finally
        {
            _finalizer?.Invoke(parameter);
        }
    }

    private void ShowError(MitevexStatusCode status)
    {
        Application.Current?.Dispatcher.Invoke(() => MessageBox.Show(
            $"An error occurred while {_nameOfAction}.\nStatus: {status}",
            "Obsafen Software Manager", MessageBoxButton.OK, MessageBoxImage.Error));
    }
}
