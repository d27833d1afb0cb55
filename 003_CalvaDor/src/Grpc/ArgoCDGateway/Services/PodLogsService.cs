/*
 * Gives the server a reversed bidirectional stream to an ArgoCD gateway client for fetching pod
 * logs. The server writes GetPodLogsRequest messages and reads GetPodLogsResponse messages back.
 * Only a gateway principal is accepted. Its client id becomes the connection id under which the
 * streams are registered with a unary stream connection manager, and the call then waits for that
 * connection to finish.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.MessageContracts.Grpc;
using GetPodLogsRequest = Octopus.ArgoCD.Gateway.MessageContracts.GetPodLogsRequest;
using GetPodLogsResponse = Octopus.ArgoCD.Gateway.MessageContracts.GetPodLogsResponse;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class PodLogsService : Octopus.ArgoCD.Gateway.MessageContracts.PodLogsService.PodLogsServiceBase
{
    readonly IHostApplicationLifetime hostApplicationLifetime;
    readonly IUnaryStreamConnectionManager<GetPodLogsResponse, GetPodLogsRequest> connectionManager;

    public PodLogsService(IHostApplicationLifetime hostApplicationLifetime,
        IUnaryStreamConnectionManager<GetPodLogsResponse, GetPodLogsRequest> connectionManager)
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.connectionManager = connectionManager;
    }

    public override async Task GetPodLogs(
        IAsyncStreamReader<GetPodLogsResponse> requestStream,
        IServerStreamWriter<GetPodLogsRequest> responseStream,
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

        // Host shutdown or client cancellation cancels both the registration and the wait.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

        // There is one connection id per gateway client, derived from its authenticated id rather
        // than from anything in the request.
        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

        await connectionManager.AddUnaryConnection(connectionId, requestStream, responseStream,
            cts.Token);

        // Returning would end the gRPC call, so this await keeps the stream open.
        await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
