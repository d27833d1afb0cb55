// Stand-in for the Kubernetes monitor's server-side library (outside code that no registry here serves): written from this program's calls.
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Observability.Mappers;

public static class UpdateArgoCDLiveStatusResourcesCommandMapper
{
    /// <summary>
    /// The gateway's client id is the caller's (from its authenticated principal).
    /// </summary>
    public static UpdateArgoCDLiveStatusResourcesCommand MapCommand(GrpcClientId gatewayClientId, WatchApplicationResourcesResponse message)
        => new(gatewayClientId);
}
