/*
 * gRPC endpoint through which an authenticated ArgoCD gateway client opens a long-lived stream.
 * The server writes ListApplicationsRequest messages to the client and reads
 * ListApplicationsResponse messages back. The streams are handed to a connection manager keyed by
 * the client's id, and the call stays open until that connection completes or the host stops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;

namespace CalvaDor.Grpc.ArgoCDGateway.Services
{
    public class ListApplicationsService : global::Octopus.ArgoCD.Gateway.MessageContracts.ListApplicationsService.ListApplicationsServiceBase
    {
        private readonly IHostApplicationLifetime hostApplicationLifetime;
        private readonly IUnaryStreamConnectionManager<ListApplicationsResponse, ListApplicationsRequest> connectionManager;

        public ListApplicationsService(IHostApplicationLifetime hostApplicationLifetime, IUnaryStreamConnectionManager<ListApplicationsResponse, ListApplicationsRequest> connectionManager)
        {
            this.hostApplicationLifetime = hostApplicationLifetime;
            this.connectionManager = connectionManager;
        }


        public override async Task ListApplications(IAsyncStreamReader<ListApplicationsResponse> requestStream, IServerStreamWriter<ListApplicationsRequest> responseStream, ServerCallContext context)
        {
            // The as cast gives null both for a missing user and for any other principal type, and
            // both cases are rejected as Unauthenticated.
            var clientPrincipal = context.GetHttpContext().User as ArgoCDGatewayGrpcClientPrincipal;
            if (clientPrincipal is null)
            {
                throw new RpcException(new Status(StatusCode.Unauthenticated, "No ArgoCDGateway principal found"));
            }

            // This token cancels when the host begins stopping or when the client's call is
            // cancelled.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);
            var connectionId = StreamConnectionId.FromGrpcClientId(clientPrincipal.ClientId);

            await connectionManager.AddUnaryConnection(connectionId, requestStream, responseStream, cts.Token);
            // Returning from this method would end the gRPC call, so it waits here until the
            // manager reports the connection done or the token fires.
            await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
        }
    }
}
