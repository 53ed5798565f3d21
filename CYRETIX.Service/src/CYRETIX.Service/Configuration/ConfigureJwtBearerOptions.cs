using System.Text;
using CYRETIX.Service.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace CYRETIX.Service.Configuration;

/// <summary>
///     Configures <see cref="AppConfig" />'s  Authentication configuration for the <see cref="JwtBearerOptions" />.
/// </summary>
public class ConfigureJwtBearerOptions : IConfigureNamedOptions<JwtBearerOptions>
{
    #region Variables

    protected AppConfig _config;

    #endregion

    /// <summary>
    /// Configure with CYRETIX server configuration.
    /// </summary>
    /// <param name="config">
    ///     Application configuration.
    /// </param>
    public ConfigureJwtBearerOptions(AppConfig config)
    {
        // Only the Authentication section is read, and only when Configure runs.
        _config = config;
    }

    /// <summary>
    /// Configure JWT Bearer options for CYRETIX service.
    /// </summary>
    /// <param name="options">
    ///     Options to configure.
    /// </param>
    public void Configure(JwtBearerOptions options)
    {
        // Assigning a new object replaces any validation parameters set earlier.
        // RequireExpirationTime rejects tokens that carry no exp. The keys are rebuilt from the
        // current strings on every call, so replacing MitevexSigningKey takes effect at once, and
        // tokens signed with its old value stop validating. Signers must use the same UTF-8 bytes
        // of the key string.
        options.TokenValidationParameters = new TokenValidationParameters
                                            {
                                                ValidateIssuer = true,
                                                ValidIssuer = _config.Authentication.Issuer,
                                                ValidateAudience = true,
                                                ValidAudience = _config.Authentication.Audience,
                                                ValidateLifetime = true,
                                                RequireExpirationTime = true,
                                                ClockSkew = _config.Authentication.ClockSkew,
                                                ValidateIssuerSigningKey = true,
                                                // Resolves the key at runtime on a per-request basis.
                                                // Any requests signed with either an MITEVEX or local signing key will be validated.
                                                IssuerSigningKeyResolver =
                                                        (_, _, _, _) =>
                                                        [
                                                            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(JwtSigningKeyProvider.MitevexSigningKey)),
                                                            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(JwtSigningKeyProvider.LocalSigningKey)),
                                                        ]
                                            };
    }

    /// <summary>
    /// The name is ignored, so every named JwtBearer scheme receives identical settings.
    /// </summary>
    public void Configure(string? name, JwtBearerOptions options)
    {
        Configure(options);
    }
}
