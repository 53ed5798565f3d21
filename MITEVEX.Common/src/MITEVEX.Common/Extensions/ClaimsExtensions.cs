using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Serilog.Core.Enrichers;

namespace MITEVEX.Common.Extensions;

public static class ClaimsExtensions
{
    private static readonly HashSet<string> _registeredClaims =
    [
        JwtRegisteredClaimNames.Iss, JwtRegisteredClaimNames.Aud, JwtRegisteredClaimNames.Exp, JwtRegisteredClaimNames.Nbf,
        JwtRegisteredClaimNames.Iat, JwtRegisteredClaimNames.Jti, JwtRegisteredClaimNames.AuthTime,
    ];

    /// <summary>The claims of the principal as the log property "Claims", or null when it has none.</summary>
    public static PropertyEnricher? GetClaimsAsLogProperty(this ClaimsPrincipal? principal)
    {
        var claims = principal?.Claims.GetNonStandardClaims()?.ToList();
        return claims is { Count: > 0 }
            ? new PropertyEnricher("Claims", claims.GroupBy(c => c.Type).ToDictionary(g => g.Key, g => string.Join(",", g.Select(c => c.Value))), destructureObjects: true)
            : null;
    }

    /// <summary>The claims without the registered JWT claims (iss, aud, exp, nbf, iat, jti, auth_time) that a new token sets itself.</summary>
    public static IEnumerable<Claim>? GetNonStandardClaims(this IEnumerable<Claim>? claims) => claims?.Where(c => !_registeredClaims.Contains(c.Type));

    public static Claim? GetIssuer(this ClaimsPrincipal principal) => principal.FindFirst(JwtRegisteredClaimNames.Iss);

    public static Claim? GetAudience(this ClaimsPrincipal principal) => principal.FindFirst(JwtRegisteredClaimNames.Aud);

    /// <summary>exp - nbf (or exp - iat) of the current token.</summary>
    public static TimeSpan? GetLifetime(this ClaimsPrincipal principal)
    {
        var expires = principal.TryExtractClaim<long>(JwtRegisteredClaimNames.Exp);
        var starts = principal.TryExtractClaim<long>(JwtRegisteredClaimNames.Nbf) ?? principal.TryExtractClaim<long>(JwtRegisteredClaimNames.Iat);
        return expires is null || starts is null ? null : TimeSpan.FromSeconds(expires.Value - starts.Value);
    }

    /// <summary>The value of the first claim of <paramref name="claimType"/> parsed as <typeparamref name="T"/>, or null.</summary>
    public static T? TryExtractClaim<T>(this ClaimsPrincipal principal, string claimType) where T : struct, IParsable<T> =>
        T.TryParse(principal.FindFirst(claimType)?.Value, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;
}
