using System.IO.Pipes;
using CYRETIX.Common.Ipc.Interfaces;
using MITEVEX.Common.Enums;
using MITEVEX.Common.Http;
using MITEVEX.Common.Interfaces;
using Serilog;

namespace CYRETIX.Common.Ipc;

/// <summary>
///     Request/response messaging over the named pipe <see cref="PipeName" />. The request and the responses travel as
///     MITEVEX stream segments; the answering side ends the responses with the final status.
/// </summary>
public class IpcController<TRequest, TResponse> : IIpcController<TRequest, TResponse>
    where TRequest : IMitevexStreamSerializable<TRequest>
    where TResponse : IMitevexStreamSerializable<TResponse>
{
    public static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);

    public string PipeName { get; }

    public IpcController(string pipeName)
    {
        PipeName = pipeName;
    }

    public async Task<MitevexStatusCode> SendMessageAsync(TRequest request, Action<TResponse?> responseCallback)
    {
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync((int)ConnectTimeout.TotalMilliseconds);
        }
        catch (TimeoutException)
        {
            Log.Debug("No process answered on the pipe {PipeName}.", PipeName);
            return MitevexStatusCode.Error_HostRespondTimeout;
        }

        try
        {
            await MitevexStream.WriteToAsync(pipe, new MitevexStream.Worker<TRequest>(async channel =>
            {
                await channel.Writer.WriteAsync(request);
                return MitevexStatusCode.OK;
            }), CancellationToken.None);

            return await MitevexStream.ConsumeAsync<TResponse>(pipe, response => responseCallback(response), CancellationToken.None);
        }
        catch (IOException ex)
        {
            Log.Warning(ex, "The connection on the pipe {PipeName} was lost.", PipeName);
            return MitevexStatusCode.ConnectionDrop;
        }
    }

    /// <summary>
    ///     Answers the requests sent on the pipe, one connection at a time, until <paramref name="cancellationToken" /> is
    ///     cancelled. The handler passes each response to its callback and returns the final status.
    /// </summary>
    public async Task ServeAsync(Func<TRequest, Action<TResponse?>, Task<MitevexStatusCode>> handler, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);

                TRequest? request = default;
                MitevexStatusCode status = await MitevexStream.ConsumeAsync<TRequest>(pipe, item => request = item, cancellationToken);
                if (status != MitevexStatusCode.OK || request is null)
                {
                    Log.Warning("A malformed request was received on the pipe {PipeName}. Status: {Status}", PipeName, status);
                    continue;
                }

                await MitevexStream.WriteToAsync(pipe, new MitevexStream.Worker<TResponse>(channel =>
                    handler(request, response => channel.Writer.TryWrite(response!))), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "The connection on the pipe {PipeName} was lost.", PipeName);
            }
        }
    }
}
