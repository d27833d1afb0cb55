namespace CalvaDor.MessageContracts.Grpc;

/// <summary>
/// A gRPC message sent as one half of a request and reply pair over a long-lived stream; the reply
/// carries the request's id so the waiting sender can be found. The generated contract messages
/// (stubs/Octopus.ArgoCD, stubs/Octopus.Observability) take it on, so it stands here, below them.
/// </summary>
public interface IHaveUnaryRequestId
{
    string RequestId { get; }
}
