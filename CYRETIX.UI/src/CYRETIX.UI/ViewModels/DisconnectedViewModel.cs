using CYRETIX.UI.Commands;

namespace CYRETIX.UI.ViewModels;

/// <summary>
/// Shown in place of a page while the CYRETIX service cannot be reached.
/// </summary>
public class DisconnectedViewModel : BaseViewModel
{
    public CyretixCommand<bool, object?> StartService => AppCommands.StartService;
}
