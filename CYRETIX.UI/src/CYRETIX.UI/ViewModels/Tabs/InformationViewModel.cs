using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRETIX.UI.ViewModels.Tabs;

public partial class InformationViewModel : BaseViewModel
{
    #region Bindable Properties

    [ObservableProperty]
    public partial string DomainWorkgroupHeading { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string DomainWorkgroupValue { get; set; } = string.Empty;

    #endregion

    #region Constructor

    public InformationViewModel()
    {
        Task.Run(() =>
        {
            // Start inits.
            string domain = WMI.Domain;
            string workgroup = WMI.Workgroup;

            // Dynamically set the heading and value for the view. WMI gives the workgroup as the domain outside a domain.
            if (string.IsNullOrWhiteSpace(workgroup))
            {
                DomainWorkgroupHeading = "Domain";
                DomainWorkgroupValue = domain;
            }
            else
            {
                DomainWorkgroupHeading = "Workgroup";
                DomainWorkgroupValue = workgroup;
            }
        });
    }

    #endregion
}
