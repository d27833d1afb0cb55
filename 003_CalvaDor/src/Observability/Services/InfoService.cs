/*
 * gRPC service for a Kubernetes monitor with two calls. GetInfo answers a single request by
 * echoing its request headers. GetInfoStream registers an authenticated client's bidirectional
 * stream with a connection manager and holds it open. Streams are keyed by the client principal's
 * id and end when the connection completes, the client cancels or the host shuts down.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Grpc.Stream;
using Octopus.Observability.MessageContracts;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Services;

public class InfoService : global::Octopus.Observability.MessageContracts.InfoService.InfoServiceBase
{
    private const string KubernetesMonitorInstallationIdHeaderKey = "installation-id";
    private readonly IHostApplicationLifetime hostApplicationLifetime;
    private readonly IUnaryStreamConnectionManager<GetInfoRequest, GetInfoResponse> connectionManager;

    public InfoService(IHostApplicationLifetime hostApplicationLifetime,
                       IUnaryStreamConnectionManager<GetInfoRequest, GetInfoResponse> connectionManager)
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.connectionManager = connectionManager;
    }

    public override async Task<GetInfoResponse> GetInfo(GetInfoRequest request,
                                                        ServerCallContext context)
    {
        // This only keeps the method async; nothing real is awaited.
        await Task.CompletedTask;

        var response = new GetInfoResponse();
        // Copies each request header, in order, into a HeaderEntry, so a key sent twice yields two
        // entries.
        foreach (var requestHeader in context.RequestHeaders)
        {
            response.Headers.Add(new HeaderEntry { Key = requestHeader.Key, Value = requestHeader.Value });
        }

        return response;
    }

    public override async Task GetInfoStream(IAsyncStreamReader<GetInfoRequest> requestStream,
                                             IServerStreamWriter<GetInfoResponse> responseStream,
                                             ServerCallContext context)
    {
        // Only a KubernetesMonitorGrpcClientPrincipal is accepted; any other principal, or a
        // missing user, fails as Unauthenticated before any stream is registered.
        var clientPrincipal = context.GetHttpContext().User as KubernetesMonitorGrpcClientPrincipal;
        if (clientPrincipal is null)
        {
            throw new RpcException(new Status(StatusCode.Unauthenticated, "No Kubernetes Monitor principal found"));
        }

        // This token cancels when the host starts stopping or when the client's call is cancelled.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);
        var connectionId = StreamConnectionId.FromGrpcClientId(clientPrincipal.ClientId);

        await connectionManager.AddUnaryConnection(connectionId,
                                                   requestStream,
                                                   responseStream,
                                                   cts.Token);
        // Keeps the call alive until the connection finishes or the linked token fires, because
        // returning here would end the stream.
        await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
