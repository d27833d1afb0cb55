/*
 * Holds open a reversed bidirectional stream from an ArgoCD gateway client, through which the
 * server can issue application sync requests and read the client's sync responses. After checking
 * that the caller is a gateway principal, it registers the streams with a unary stream connection
 * manager. The connection is keyed by an id built from the client id, and the method then waits
 * for that connection to finish.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class ApplicationSyncService : Octopus.ArgoCD.Gateway.MessageContracts.ApplicationSyncService.ApplicationSyncServiceBase
{
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> syncConnectionManager;

    public ApplicationSyncService(
        IHostApplicationLifetime hostApplicationLifetime,
        IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> syncConnectionManager)
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.syncConnectionManager = syncConnectionManager;
    }

    public override async Task SyncApplication(
        IAsyncStreamReader<SyncApplicationResponse> requestStream,
        IServerStreamWriter<SyncApplicationRequest> responseStream, 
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

        // Cancels on host shutdown or when the client drops the call, whichever comes first.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, 
            context.CancellationToken);

        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

                // The incoming stream carries SyncApplicationResponse and the outgoing one carries
                // SyncApplicationRequest, because the server asks and the gateway answers.
                await syncConnectionManager.AddUnaryConnection(connectionId, requestStream, responseStream,
                        cts.Token);

        // Keeps the handler, and so the stream, alive until the connection completes or the token
        // is cancelled.
        await syncConnectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
