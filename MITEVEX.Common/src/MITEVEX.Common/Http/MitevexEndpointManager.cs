namespace MITEVEX.Common.Http;

/// <summary>
/// The upstream controllers of a CYRETIX: MITEVEX (<c>{MitevexUrl}/mitevex/v1/</c>) and, once connected, the parent CYRETIX
/// (<c>http://host:port/cyretix/v1/</c>). Origins (<c>scheme://host[:port]</c>) are the keys of the client's tokens.
/// </summary>
public class MitevexEndpointManager
{
    public const ushort DefaultCyretixPort = 62110;
    public const string MitevexControllerPath = "mitevex/v1/";
    public const string CyretixControllerPath = "cyretix/v1/";

    private volatile Uri? _cyretixParentUri;

    public MitevexEndpointManager(string mitevexUrl, string? cyretixParentUrl)
    {
        MitevexControllerUri = string.IsNullOrWhiteSpace(mitevexUrl) ? null : BuildMitevexControllerUri(new Uri(WithScheme(mitevexUrl)));
        SetCyretixParentUri(string.IsNullOrWhiteSpace(cyretixParentUrl) ? null : new Uri(cyretixParentUrl, UriKind.RelativeOrAbsolute));
    }

    public Uri? MitevexControllerUri { get; }

    public Uri? CyretixParentUri => _cyretixParentUri;

    public void SetCyretixParentUri(Uri? uri) => _cyretixParentUri = uri is null ? null : BuildCyretixParentUri(uri);

    public static string Origin(Uri uri) => (uri.IsAbsoluteUri ? uri : new Uri(WithScheme(uri.OriginalString))).GetLeftPart(UriPartial.Authority);

    public static string Origin(string? url) => string.IsNullOrWhiteSpace(url) ? string.Empty : Origin(new Uri(WithScheme(url)));

    public static Uri BuildOrigin(string scheme, string host, ushort port) => new UriBuilder(scheme, host, port).Uri;

    /// <summary>
    /// The parent controller base from what a user typed: "host", "host:port", "http://host[:port][/path]" (no or the scheme's default port: <see cref="DefaultCyretixPort"/>).
    /// </summary>
    public static Uri BuildCyretixParentUri(Uri uri)
    {
        var parsed = new Uri(WithScheme(uri.OriginalString.Trim()));
        var origin = new UriBuilder(parsed.Scheme, parsed.Host, parsed.IsDefaultPort ? DefaultCyretixPort : parsed.Port).Uri;
        return new Uri(origin, CyretixControllerPath);
    }

    /// <summary>The MITEVEX controller base: the URL with <c>mitevex/v1/</c> appended unless it already ends so.</summary>
    public static Uri BuildMitevexControllerUri(Uri uri)
    {
        var text = WithScheme(uri.OriginalString.Trim()).TrimEnd('/') + "/";
        return new Uri(text.EndsWith("/" + MitevexControllerPath, StringComparison.OrdinalIgnoreCase) ? text : text + MitevexControllerPath);
    }

    private static string WithScheme(string url) => url.Contains("://") ? url : "http://" + url;
}
