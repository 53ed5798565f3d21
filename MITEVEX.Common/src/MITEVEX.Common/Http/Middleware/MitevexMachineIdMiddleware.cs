using Microsoft.AspNetCore.Http;
using Serilog.Context;

namespace MITEVEX.Common.Http.Middleware;

/// <summary>Puts the calling machine's id (header <see cref="MitevexHeaders.MachineId"/>, or null) into HttpContext.Items and the log context.</summary>
public class MitevexMachineIdMiddleware : IMiddleware
{
    public async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        Guid? machineId = Guid.TryParse(context.Request.Headers[MitevexHeaders.MachineId].FirstOrDefault(), out var id) ? id : null;

        context.Items[MitevexProperties.RequestingMachineId] = machineId;
        using (LogContext.PushProperty(MitevexProperties.RequestingMachineId, machineId))
            await next(context);
    }
}
