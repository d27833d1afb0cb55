/*
 * Fetches the pod logs of an Argo CD gateway on demand. The gateway record is looked up by id to
 * get its gRPC client id, and one request is sent over that client's stream connection. The
 * returned entries are converted into log line resources. A missing stream connection is reported
 * as a domain error that tells the user to check the gateway's health and version.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.Serialization.Protobuf;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class GetArgoCDGatewayPodLogsRequestHandler : IHandleRequest<GetArgoCDGatewayPodLogsRequest, GatewayLogLineResource[]>
    {
        /// <summary>
        /// Supplies the gateway's GrpcClientId, which identifies the stream connection the log
        /// request is sent on.
        /// </summary>
        readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore;
        /// <summary>
        /// Sends a single request over an open stream connection and awaits its response.
        /// </summary>
        readonly IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> connectionManager;

        public GetArgoCDGatewayPodLogsRequestHandler(IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> documentStore, IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> connectionManager)
        {
            this.documentStore = documentStore;
            this.connectionManager = connectionManager;
        }

        public async Task<GatewayLogLineResource[]> Handle(GetArgoCDGatewayPodLogsRequest request, CancellationToken cancellationToken)
        {
            var gateway = await documentStore.GetAsync(request.Id, cancellationToken);
            
            GetGatewayLogsResponse response;

            // Only StreamConnectionNotFoundException is caught and turned into a user-facing
            // DomainException, and any other failure from the send propagates unchanged.
            try
            {
                // A new Guid on each call gives the request its own RequestId, and
                // PreviousContainer passes on the caller's ShowPreviousContainer flag.
                response = await connectionManager.SendUnaryMessage(
                    StreamConnectionId.FromGrpcClientId(gateway.GrpcClientId),
                    new GetGatewayLogsRequest
                    {
                        RequestId = Guid.NewGuid().ToString(),
                        PreviousContainer = request.ShowPreviousContainer
                    }, cancellationToken);
            }
            catch (StreamConnectionNotFoundException)
            {
                throw new DomainException("Failed to load the Argo CD gateway pod logs. Check that your Argo CD gateway is healthy and running the latest version.");
            }

            // Each protobuf timestamp is converted to a NodaTime Instant, entries keep their
            // order, and an empty Entries list gives an empty array.
            return response.Entries.Select(ll => new GatewayLogLineResource(ll.Timestamp.ToInstant(), ll.Message)).ToArray();
        }
    }
}
