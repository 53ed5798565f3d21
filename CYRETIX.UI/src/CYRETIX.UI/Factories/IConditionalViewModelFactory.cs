using CYRETIX.UI.Commands;
using CYRETIX.UI.ViewModels;
using CYRETIX.UI.ViewModels.Components;

namespace CYRETIX.UI.Factories;

public interface IConditionalViewModelFactory
{
    /// <summary>
    /// A view model that shows <paramref name="whenOk"/> unless the last run of <paramref name="condition"/> failed.
    /// </summary>
    BaseViewModel Create<TParam, TResult>(BaseViewModel whenOk, BaseViewModel whenNotOk, CyretixCommand<TParam, TResult> condition);
}

public class ConditionalViewModelFactory : IConditionalViewModelFactory
{
    public BaseViewModel Create<TParam, TResult>(BaseViewModel whenOk, BaseViewModel whenNotOk, CyretixCommand<TParam, TResult> condition)
        => new ConditionalViewModel(whenOk, whenNotOk, condition, () => condition.Status);
}
