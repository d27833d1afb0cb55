// Stand-in for the Kubernetes monitor's message contracts (outside code that no registry here serves): written from this program's calls.
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Observability.MessageContracts.Features.Kubernetes;

/// <summary>
/// Applies the live resource status an Argo CD gateway pushed on its stream; names the gateway's client.
/// </summary>
public class UpdateArgoCDLiveStatusResourcesCommand : ICommand<UpdateArgoCDLiveStatusResourcesCommand, UpdateArgoCDLiveStatusResourcesResponse>
{
    public UpdateArgoCDLiveStatusResourcesCommand(GrpcClientId gatewayClientId)
    {
        GatewayClientId = gatewayClientId;
    }

    public GrpcClientId GatewayClientId { get; }
}

public class UpdateArgoCDLiveStatusResourcesResponse
{
}
