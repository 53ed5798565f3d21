/*
 * Supplies the base request service with tokens keyed by origin, read from the repository at
 * construction, and writes refreshed tokens back to it. The initial dictionary holds the main
 * server token when registered and the parent token when a parent exists, and each later
 * TokenChanged event is routed by comparing its host to those origins.
 */
using MITEVEX.Common.Http;
using CYRETIX.Interop.Http;
using CYRETIX.Service.Configuration;
using CYRETIX.Service.Data.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace CYRETIX.Service.Http;

public sealed class CyretixMitevexRequestService : CyretixRequestService
{
    private readonly IServiceProvider _provider;
    private readonly AppConfig _config;
    private readonly MitevexEndpointManager _endpoints;

    public CyretixMitevexRequestService(IServiceProvider provider)
        : base(1, "CyretixChild",
            GetInitialTokens(provider), provider)
    {
        _provider = provider;
        _config = provider.GetRequiredService<AppConfig>();
        _endpoints = provider.GetRequiredService<MitevexEndpointManager>();

        // Subscribed only after the fields are assigned, since the handler reads _endpoints and
        // _config.
        TokenChanged += HandleUpdatedToken;
    }

    /// <summary>
    /// Static because it runs as a base constructor argument, before any instance field exists;
    /// Dictionary.Add throws if both URLs share one origin.
    /// </summary>
    private static Dictionary<string, string> GetInitialTokens(IServiceProvider provider)
    {
        var repository = provider.GetRequiredService<ICyretixRepository>();
        var tokens = new Dictionary<string, string>();
        if (repository.IsRegistered)
        {
            var config = provider.GetRequiredService<AppConfig>();
            tokens.Add(
                MitevexEndpointManager.Origin(config.Http.MitevexUrl),
                repository.MitevexToken
            );
        }

        if (repository.HasParent)
            tokens.Add(
                MitevexEndpointManager.Origin(repository.CyretixParentUrl),
                repository.CyretixParentToken
            );

        return tokens;
    }

    /// <summary>
    /// Main-server origins are tested first, so a host matching both that and the parent is stored
    /// as MitevexToken, and hosts matching neither are ignored.
    /// </summary>
    private void HandleUpdatedToken(object? sender, (string Host, string Token) args)
    {
        var repository = _provider.GetRequiredService<ICyretixRepository>();

        if ((_endpoints.MitevexControllerUri != null &&
                 args.Host == MitevexEndpointManager.Origin(_endpoints.MitevexControllerUri)) ||
                 args.Host == MitevexEndpointManager.Origin(_config.Http.MitevexUrl))
        {
            repository.MitevexToken = args.Token;
        }
        // Token for a controller further up the hierarchy
        else if (_endpoints.CyretixParentUri != null && args.Host == MitevexEndpointManager.Origin(_endpoints.CyretixParentUri))
        {
            repository.CyretixParentToken = args.Token;
        }
    }
}
