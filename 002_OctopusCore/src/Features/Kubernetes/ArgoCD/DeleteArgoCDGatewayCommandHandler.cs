/*
 * Deletes an ArgoCD gateway along with the gRPC client record it refers to, then drops any live
 * stream connection for that client. The handler loads the gateway, finds its client by
 * GrpcClientId through a system-runner store and removes both documents. It then asks every
 * tracked connection manager to remove the matching connection. A missing client throws
 * EntityNotFoundException before anything is removed.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class DeleteArgoCDGatewayCommandHandler(IDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayDocumentStore, IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore, GrpcConnectionManagerTracker connectionManagerTracker)
    : IHandleCommand<DeleteArgoCDGatewayCommand, DeleteArgoCDGatewayResponse>
{
    readonly IDocumentStore<GrpcClient, GrpcClientId> grpcClientDocumentStore = grpcClientDocumentStore.AsSystemRunner("The GrpcClient is a system-level resource that's FK'd to space-level resources.");

    public async Task<DeleteArgoCDGatewayResponse> Handle(DeleteArgoCDGatewayCommand command, CancellationToken cancellationToken)
    {
        var gateway = await gatewayDocumentStore.GetAsync(command.Id, cancellationToken);

        // SingleOrDefaultAsync gives null when no client matches.
        var grpcClient = await grpcClientDocumentStore.Query().SingleOrDefaultAsync(c => c.ClientId == gateway.GrpcClientId, cancellationToken);

        if (grpcClient == null)
        {
            throw new EntityNotFoundException();
        }

        // The gateway goes first and its client second, and connections are closed only after both
        // documents are gone.
        await gatewayDocumentStore.Remove(gateway, cancellationToken);
        await grpcClientDocumentStore.Remove(grpcClient, cancellationToken);

        // The connection id comes from the client document's Id, not from its ClientId field.
        var streamConnectionId = StreamConnectionId.FromGrpcClientId(grpcClient.Id);

        foreach (var streamConnectionManager in connectionManagerTracker.StreamConnectionManagers)
        {
            // Any tracked manager may hold the connection, and the check keeps RemoveConnection to
            // the managers that have it.
            if (streamConnectionManager.ConnectionExists(streamConnectionId))
            {
                await streamConnectionManager.RemoveConnection(streamConnectionId, cancellationToken);
            }
        }

        return new DeleteArgoCDGatewayResponse();
    }
}
