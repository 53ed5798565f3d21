/*
 * Provides an abstract MVC controller base whose helpers run each action inside a Serilog
 * log-context scope that carries the caller's claims, log entry into the action, and turn uncaught
 * exceptions into the UnknownError status code. Respond and RespondAsync run a delegate inside
 * EnrichLogContextWithClaims or its async twin, so every log line the delegate writes carries the
 * claims property until that scope is disposed. Token creation signs an HS256 JWT from issuer,
 * audience, claims and lifetime, and can append it to the response Authorization header.
 * Refreshing rebuilds those inputs from the current User and then calls creation.
 */
using System.Runtime.CompilerServices;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Serilog.Context;
using Serilog.Core.Enrichers;
using Microsoft.IdentityModel.Tokens;

namespace MITEVEX.Common.Http;

public abstract class MitevexControllerBase : Controller
{
    /// <summary>
    /// Sends the enum's underlying integer value as the HTTP status code, with an optional body.
    /// </summary>
    protected ActionResult Result(MitevexStatusCode status, object? value = null) => StatusCode((int)status, value);


    /// <summary>
    /// Runs func with the user's claims pushed onto the Serilog LogContext. If building or pushing
    /// the property fails, the failure is only logged and func still runs without enrichment. The
    /// finally block disposes the pushed scope, so the property is removed even when func throws,
    /// and exceptions from func propagate to the caller.
    /// </summary>
    protected T EnrichLogContextWithClaims<T>(Func<T> func)
    {
        IDisposable? logContext = null;
        try {
            try {
                PropertyEnricher? claimsProperty = User.GetClaimsAsLogProperty();
                if (claimsProperty != null) {
                    logContext = LogContext.Push(claimsProperty);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "An exception occurred while attempting to enrich the request log context with the client's claims.");
            }

            return func();
        }
        finally {
            logContext?.Dispose();
        }
    }

    /// <summary>
    /// Async twin of EnrichLogContextWithClaims. func is awaited inside the try, so the claims
    /// property stays on the LogContext until the returned task completes, not only until it is
    /// created.
    /// </summary>
    protected async Task<T> EnrichLogContextWithClaimsAsync<T>(Func<Task<T>> func)
    {
        IDisposable? logContext = null;
        try {
            try {
                PropertyEnricher? claimsProperty = User.GetClaimsAsLogProperty();
                if (claimsProperty != null) {
                    logContext = LogContext.Push(claimsProperty);
                }
            }
            catch (Exception ex) {
                Log.Error(ex, "An exception occurred while attempting to enrich the request log context with the client's claims.");
            }

            return await func();
        }
        finally {
            logContext?.Dispose();
        }
    }


    /// <summary>
    /// Overload without extra log properties. CallerMemberName captures the calling action's name,
    /// and it is passed on explicitly so the inner overload does not record this method's own name
    /// instead.
    /// </summary>
    protected async Task<ActionResult> RespondAsync(Func<Task<ActionResult>> respond, [CallerMemberName] string? callerMemberName = null)
    {
        return await RespondAsync(propertyTemplate: null, propertyValues: null, respond: respond, callerMemberName: callerMemberName);
    }
    /// <summary>
    /// propertyTemplate is appended to the message template, so its placeholders bind to
    /// propertyValues; e.g. template "Id: {Id}" with values [5] logs Id=5. Any exception from
    /// respond is logged and answered with the UnknownError status instead of propagating.
    /// </summary>
    protected async Task<ActionResult> RespondAsync(string? propertyTemplate, object?[]? propertyValues, Func<Task<ActionResult>> respond, [CallerMemberName] string? callerMemberName = null)
    {
        return await EnrichLogContextWithClaimsAsync(async () =>
        {
            try {
                Log.Verbose($"{nameof(MitevexControllerBase)}.{nameof(RespondAsync)} was called in behalf of {GetType().Name}.{callerMemberName}. {propertyTemplate}", propertyValues);
                return await respond();
            }
            catch (Exception ex) {
                Log.Error(ex, "An unknown error occurred while responding to the request.");
                return StatusCode((int)MitevexStatusCode.UnknownError);
            }
        });
    }

    /// <summary>
    /// Synchronous counterpart of RespondAsync, with the same caller-name capture.
    /// </summary>
    protected ActionResult Respond(Func<ActionResult> respond, [CallerMemberName] string? callerMemberName = null)
    {
        return Respond(propertyTemplate: null, propertyValues: null, respond: respond, callerMemberName: callerMemberName);
    }
    /// <summary>
    /// Same flow as the async overload: claims scope, verbose entry log, then the delegate's
    /// result, or UnknownError on any exception.
    /// </summary>
    protected ActionResult Respond(string? propertyTemplate, object?[]? propertyValues, Func<ActionResult> respond, [CallerMemberName] string? callerMemberName = null)
    {
        return EnrichLogContextWithClaims(() =>
        {
            try {
                Log.Verbose($"{nameof(MitevexControllerBase)}.{nameof(RespondAsync)} was called in behalf of {GetType().Name}.{callerMemberName}. {propertyTemplate}", propertyValues);
                return respond();
            }
            catch (Exception ex) {
                Log.Error(ex, "An unknown error occurred while responding to the request.");
                return StatusCode((int)MitevexStatusCode.UnknownError);
            }
        });
    }

    #region Token Handling

    /// <summary>
    /// Returns the compact serialized token with OK, or null with UnknownError if anything inside
    /// fails, so callers check the status rather than catch. Not-before is the current UTC time and
    /// expiry is that time plus lifetime; e.g. a 30-minute lifetime gives a token valid until 30
    /// minutes after the call.
    /// </summary>
    protected (string? token, MitevexStatusCode status) CreateAuthenticationToken(string issuer, string audience, IEnumerable<Claim> claims, TimeSpan lifetime, string secret, bool appendToResponse = true)
    {
        return EnrichLogContextWithClaims(() =>
        {
            try {
                Log.Verbose($"{nameof(MitevexControllerBase)}.{nameof(CreateAuthenticationToken)} was called. Issuer: {{Issuer}}, Audience: {{Audience}}, Lifetime: {{Lifetime}}, AppendToResponse: {{AppendToResponse}}", issuer, audience, lifetime, appendToResponse);

                // Reassigns the parameter so that only the claims returned by GetNonStandardClaims
                // go into the token. The null-forgiving operator assumes that call does not return
                // null.
                claims = claims.GetNonStandardClaims()!;

                DateTime now = DateTime.UtcNow;
                DateTime expires = now + lifetime;

                // Create JWT authentication token
                SigningCredentials signingCredentials = new(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret)), "HS256");
                // The secret's UTF-8 bytes form the HMAC key, so the same string must be used
                // wherever this token is validated.
                JwtSecurityToken securityToken = new(issuer, audience, claims, now, expires, signingCredentials);
                string token = new JwtSecurityTokenHandler().WriteToken(securityToken);
                Log.Verbose("The authentication token was created successfully.");

                if (appendToResponse) {
                    // The raw token string is appended as it is, with no scheme prefix.
                    Response.Headers.Append("Authorization", token);
                    Log.Verbose("The authorization token has been appended to the response 'Authorization' header.");
                }

                return (token, MitevexStatusCode.OK);
            }
            catch (Exception ex) {
                Log.Error(ex, "An unknown error occurred while attempting to generate an authentication token.");
                return (null, MitevexStatusCode.UnknownError);
            }
        });
    }

    /// <summary>
    /// Issues a new token from the current principal's issuer, audience, claims and lifetime. If
    /// any of those lookups returns null, the null-forgiving .Value access throws, and the catch
    /// turns that into UnknownError.
    /// </summary>
    protected (string? token, MitevexStatusCode status) RefreshAuthenticationToken(string secret, bool appendToResponse = true)
    {
        return EnrichLogContextWithClaims(() =>
        {
            try {
                Log.Verbose($"{nameof(MitevexControllerBase)}.{nameof(RefreshAuthenticationToken)} was called. AppendToResponse: {{AppendToResponse}}", appendToResponse);

                // Use data from current token to generate new one

                string issuer = User.GetIssuer()!.Value;
                string audience = User.GetAudience()!.Value;
                IEnumerable<Claim> claims = User.Claims.GetNonStandardClaims()!;
                TimeSpan lifetime = User.GetLifetime()!.Value;
                // CreateAuthenticationToken pushes its own claims scope inside this one and
                // catches its own failures, so its result is returned unchanged.
                return CreateAuthenticationToken(issuer, audience, claims, lifetime, secret, appendToResponse);
            }
            catch (Exception ex) {
                Log.Error(ex, "An unknown error occurred while attempting to refresh the authentication token.");
                return (null, MitevexStatusCode.UnknownError);
            }
        });
    }

    #endregion  // Token Handling
}
