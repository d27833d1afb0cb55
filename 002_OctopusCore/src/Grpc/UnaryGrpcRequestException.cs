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
    /// <summary>
    /// For a reply that came back with an error: the message names the request and the error.
    /// </summary>
    public UnaryGrpcRequestException(string requestId, object requestError)
        : this($"The unary gRPC request {requestId} returned an error: {requestError}", requestId, requestError, null)
    {
    }

    public string RequestId { get; } = requestId;
    public object RequestError { get; } = requestError;
}
