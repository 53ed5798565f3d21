namespace CYRETIX.Interop.Http.Options;

/// <summary>
/// With the defaults each request times out (5 s) before the next is due (6 s): about 50 polls in
/// five minutes.
/// </summary>
public class PollingOptions
{
    /// <summary>
    /// The delay between polling requests. Useful when waiting on something to happen.
    /// </summary>
    public TimeSpan RequestInterval { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The timeout for each polling request.
    /// </summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Poll until success is achieved or a predefined amount of time has passed.
    /// </summary>
    public TimeSpan GiveUpAfter { get; set; } = TimeSpan.FromMinutes(5);
}
