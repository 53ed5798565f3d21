using CYRETIX.Common.Services;
using MITEVEX.Common.Enums;

namespace CYRETIX.Common.Communication;

public class CyretixWindowsCommunication : ICyretixCommunication
{
    /// <summary>The UI's command-line argument that opens its window.</summary>
    public const string ShowUIArgument = "--show";

    public Task<MitevexStatusCode> StartServiceAsync() =>
        Task.FromResult(ComponentLauncher.Start(CyretixEnvironment.Component.Service));

    public Task<MitevexStatusCode> StartUserInterfaceAsync(bool showUI) =>
        Task.FromResult(ComponentLauncher.Start(CyretixEnvironment.Component.UserInterface, showUI ? ShowUIArgument : null));
}
