namespace CYRETIX.UI.ViewModels.Components;

/// <summary>
/// A tab whose content is created when it is first shown.
/// </summary>
public class DeferredTabItemViewModel : BaseViewModel
{
    private readonly Func<BaseViewModel> _contentFactory;
    private BaseViewModel? _content;

    public string Header { get; }
    public BaseViewModel Content => _content ??= _contentFactory();

    public DeferredTabItemViewModel(string header, Func<BaseViewModel> contentFactory)
    {
        Header = header;
        _contentFactory = contentFactory;
    }

    public override void DisposeResources(bool includeManaged)
    {
        if (includeManaged)
        {
            _content?.Dispose();
        }
    }
}
