using MITEVEX.Common.Enums;

namespace CYRETIX.Common.Communication;

/// <summary>
///     Starts the local CYRETIX processes for a client.
/// </summary>
public interface ICyretixCommunication
{
    /// <summary>Starts the CYRETIX service unless it is running.</summary>
    Task<MitevexStatusCode> StartServiceAsync();

    /// <summary>Starts the CYRETIX UI unless it is running; <paramref name="showUI" /> opens its window.</summary>
    Task<MitevexStatusCode> StartUserInterfaceAsync(bool showUI);
}
