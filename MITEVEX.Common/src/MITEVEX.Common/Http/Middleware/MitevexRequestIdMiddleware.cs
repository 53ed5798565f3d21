using Microsoft.AspNetCore.Http;
using Serilog.Context;

namespace MITEVEX.Common.Http.Middleware;

/// <summary>Puts the request id (header <see cref="MitevexHeaders.RequestId"/> or a new one) into HttpContext.Items and the log context.</summary>
public class MitevexRequestIdMiddleware : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        if (!Guid.TryParse(context.Request.Headers[MitevexHeaders.RequestId].FirstOrDefault(), out var requestId))
            requestId = Guid.NewGuid();

        context.Items[MitevexProperties.RequestId] = requestId;
        using (LogContext.PushProperty(MitevexProperties.RequestId, requestId))
            await next(context);
    }
}
