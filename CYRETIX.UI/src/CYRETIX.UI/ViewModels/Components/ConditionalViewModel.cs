using System.ComponentModel;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Components;

/// <summary>
/// Shows one view model while a command's last status is a success and another after it failed.
/// </summary>
public partial class ConditionalViewModel : BaseViewModel
{
    private readonly BaseViewModel _whenOk;
    private readonly BaseViewModel _whenNotOk;
    private readonly INotifyPropertyChanged _condition;
    private readonly Func<MitevexStatusCode?> _status;

    [ObservableProperty]
    public partial BaseViewModel? Current { get; set; }

    public ConditionalViewModel(BaseViewModel whenOk, BaseViewModel whenNotOk, INotifyPropertyChanged condition, Func<MitevexStatusCode?> status)
    {
        _whenOk = whenOk;
        _whenNotOk = whenNotOk;
        _condition = condition;
        _status = status;
        _condition.PropertyChanged += Condition_PropertyChanged;
        Update();
    }

    private void Update()
    {
        var status = _status();
        // While the command runs (null) the current page stays.
        if (status is not null || Current is null)
        {
            Current = status?.IsErrorCode() == true ? _whenNotOk : _whenOk;
        }
    }

    private void Condition_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Status")
        {
            Update();
        }
    }

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            _condition.PropertyChanged -= Condition_PropertyChanged;
            _whenOk.Dispose();
            _whenNotOk.Dispose();
        }
    }
}
