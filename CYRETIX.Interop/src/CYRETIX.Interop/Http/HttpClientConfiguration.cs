/*
 * Holds the settings for one outgoing request: the origin string of the destination, a request id,
 * an optional caller machine id and a header list that starts empty.
 */
using MITEVEX.Common.Http;
using System.Net.Http.Headers;

namespace CYRETIX.Interop.Http;

internal class HttpClientConfiguration
{
    public HttpClientConfiguration(Uri destinationUri, Uri localControllerUri, Guid? callerMachineIdOverride, Guid requestId)
    {
        // Only a destination equal to the local controller URI gets a 10-second timeout; any other
        // destination leaves Timeout null.
        Timeout = destinationUri == localControllerUri ? TimeSpan.FromSeconds(10) : null;
        Origin = MitevexEndpointManager.Origin(destinationUri);
        CallerMachineIdOverride = callerMachineIdOverride;
        RequestId = requestId;
        Headers = [];
    }

    public List<KeyValuePair<string, string>> Headers;

    public TimeSpan? Timeout { get; }
    public string Origin { get; }
    public Guid? CallerMachineIdOverride { get; }
    public Guid RequestId { get; }
}
