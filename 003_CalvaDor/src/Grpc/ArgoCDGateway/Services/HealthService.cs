/*
 * Serves the gateway info contract with two reversed bidirectional streams from an ArgoCD gateway
 * client. Over one the server requests gateway info, and over the other it requests the gateway's
 * logs. Both methods follow the same sequence. First they reject any caller that is not a gateway
 * principal. Next they link host shutdown with call cancellation. Then they register the streams
 * with their own unary stream connection manager under an id built from the client id, and finally
 * wait for that connection to complete. Each stream type has a separate manager, and both are
 * keyed by the same client-derived id.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using CalvaDor.MessageContracts.Grpc;
using GetGatewayLogsRequest = Octopus.ArgoCD.Gateway.MessageContracts.GetGatewayLogsRequest;
using GetGatewayLogsResponse = Octopus.ArgoCD.Gateway.MessageContracts.GetGatewayLogsResponse;
using GetInfoRequest = Octopus.ArgoCD.Gateway.MessageContracts.GetInfoRequest;
using GetInfoResponse = Octopus.ArgoCD.Gateway.MessageContracts.GetInfoResponse;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class HealthService : Octopus.ArgoCD.Gateway.MessageContracts.InfoService.InfoServiceBase
{
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    /// <summary>
    /// Manages streams on which the server writes GetInfoRequest and reads GetInfoResponse.
    /// </summary>
    private readonly IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> infoRequestConnectionManager;
    /// <summary>
    /// Manages streams on which the server writes GetGatewayLogsRequest and reads
    /// GetGatewayLogsResponse.
    /// </summary>
    private readonly IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> gatewayLogsConnectionManager;

    public HealthService(
        IHostApplicationLifetime hostApplicationLifetime, 
        IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> infoRequestConnectionManager,
        IUnaryStreamConnectionManager<GetGatewayLogsResponse, GetGatewayLogsRequest> gatewayLogsConnectionManager
        )
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.infoRequestConnectionManager = infoRequestConnectionManager;
        this.gatewayLogsConnectionManager = gatewayLogsConnectionManager;
    }

    public override async Task GetInfo(
        IAsyncStreamReader<GetInfoResponse> requestStream,
        IServerStreamWriter<GetInfoRequest> responseStream, 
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

        // Linked, so host shutdown or client cancellation ends both the registration and the wait
        // below.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, 
            context.CancellationToken);

        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

                await infoRequestConnectionManager.AddUnaryConnection(connectionId, requestStream, responseStream,
                        cts.Token);

        // Returning ends the gRPC call, so awaiting here keeps the info stream open.
        await infoRequestConnectionManager.WaitForConnectionCompletion(connectionId, cts.Token);

    }

    /// <summary>
    /// Same flow as GetInfo, but for the gateway's own logs, using the logs connection manager.
    /// </summary>
    public override async Task GetGatewayLogs(
        IAsyncStreamReader<GetGatewayLogsResponse> requestStream,
        IServerStreamWriter<GetGatewayLogsRequest> responseStream, 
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

        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, 
            context.CancellationToken);

        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

                await gatewayLogsConnectionManager.AddUnaryConnection(connectionId, requestStream, responseStream,
                        cts.Token);

        // Keeps the logs stream open until its connection completes or the linked token is
        // cancelled.
        await gatewayLogsConnectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
