using MITEVEX.Common.Enums;
using MITEVEX.Common.Interfaces;

namespace CYRETIX.Common.Ipc.Interfaces;

/// <summary>
///     Sends a request to the process that answers on a named pipe and receives its responses and final status.
/// </summary>
public interface IIpcController<TRequest, TResponse>
    where TRequest : IMitevexStreamSerializable<TRequest>
    where TResponse : IMitevexStreamSerializable<TResponse>
{
    Task<MitevexStatusCode> SendMessageAsync(TRequest request, Action<TResponse?> responseCallback);
}
