/*
 * Holds open a reversed bidirectional stream from an ArgoCD gateway client, so the server can send
 * it resource-manifest requests and read its answers. The incoming stream carries
 * GetResourceManifestsResponse messages and the outgoing stream carries
 * GetResourceManifestsRequest messages. After the principal check, the streams are registered with
 * a shared unary stream connection manager under an id derived from the client id. The call then
 * waits for that connection to complete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class ApplicationManifestsService : Octopus.ArgoCD.Gateway.MessageContracts.ApplicationManifestsService.ApplicationManifestsServiceBase
{
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IUnaryStreamConnectionManager<GetResourceManifestsResponse, GetResourceManifestsRequest> connectionManager;

    public ApplicationManifestsService(
        IHostApplicationLifetime hostApplicationLifetime,
        IUnaryStreamConnectionManager<GetResourceManifestsResponse, GetResourceManifestsRequest> connectionManager)
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.connectionManager = connectionManager;
    }

    public override async Task GetResourceManifests(
        IAsyncStreamReader<GetResourceManifestsResponse> requestStream,
        IServerStreamWriter<GetResourceManifestsRequest> responseStream,
        ServerCallContext context)
    {
        // All Gateway Client authentication claims are provided via the HTTP context, not gRPC metadata.
        // https://learn.microsoft.com/en-us/aspnet/core/grpc/authn-and-authz?view=aspnetcore-9.0
        var httpContext = context.GetHttpContext();
        var user = httpContext.User;

        if (user is not ArgoCDGatewayGrpcClientPrincipal principal)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "No ArgoCDGateway principal found"));
        }

        // Linked, so the stream is cancelled when either the host begins shutting down or the
        // client cancels the call.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

        // The connection id comes from the authenticated client id, not from anything the client
        // sends on the stream.
        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

        await connectionManager.AddUnaryConnection(connectionId, requestStream, responseStream,
                cts.Token);

        // Returning from a streaming handler ends the gRPC call, so awaiting completion here keeps
        // the stream open.
        await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
