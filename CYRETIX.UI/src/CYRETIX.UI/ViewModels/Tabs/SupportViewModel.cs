/*
 * Support tab view model that adds nothing beyond its base class.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs;

public partial class SupportViewModel : BaseViewModel
{
    #region Constructor

    public SupportViewModel()
    {
    }

    #endregion
}
