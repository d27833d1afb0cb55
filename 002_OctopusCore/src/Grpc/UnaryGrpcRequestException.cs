using System;

namespace Octopus.Core.Grpc;

/// <summary>
/// RequestError is typed as object, so callers must cast it to whatever the failing request put
/// there.
/// </summary>
public class UnaryGrpcRequestException(
    string message,
    string requestId,
    object requestError,
    Exception? innerException) : Exception(message, innerException)
{
    public string RequestId { get; } = requestId;
    public object RequestError { get; } = requestError;
}
