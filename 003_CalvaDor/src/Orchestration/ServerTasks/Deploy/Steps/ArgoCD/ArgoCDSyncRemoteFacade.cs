/*
 * Sends a single sync request for an Argo CD application to a gateway over a unary gRPC stream.
 * The request goes to the connection identified by the gateway's gRPC client id. If no stream
 * connection is found, the send is retried once after a jittered delay of about five seconds. Any
 * other exception, or a second missing connection, reaches the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;
using Polly;
using Polly.Retry;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ArgoCD;

public class ArgoCDSyncRemoteFacade : IArgoCDSyncRemoteFacade
{
    private readonly IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> connectionManager;

    public ArgoCDSyncRemoteFacade(IUnaryStreamConnectionManager<SyncApplicationResponse, SyncApplicationRequest> connectionManager)
    {
        this.connectionManager = connectionManager;
    }

    public async Task<SyncApplicationResponse> SyncApplication(ArgoCDGateway gateway, string applicationName, string? applicationProject, string? applicationNamespace,
        CancellationToken cancellationToken)
    {
        // The pipeline is rebuilt on every call and handles only
        // StreamConnectionNotFoundException. MaxRetryAttempts of 1 means at most two sends in
        // total.
        var pipeline = new ResiliencePipelineBuilder<SyncApplicationResponse>()
            .AddRetry(new RetryStrategyOptions<SyncApplicationResponse>()
            {
                ShouldHandle = new PredicateBuilder<SyncApplicationResponse>().Handle<StreamConnectionNotFoundException>(),
                BackoffType = DelayBackoffType.Exponential,
                Delay = TimeSpan.FromSeconds(5),
                UseJitter = true,
                MaxRetryAttempts = 1
            })
            .Build();

        var connectionId = StreamConnectionId.FromGrpcClientId(gateway.GrpcClientId);

        // The request, including its generated RequestId, is built once outside the retried
        // lambda, so a retry resends the same RequestId.
        var request = new SyncApplicationRequest()
        {
            RequestId = Guid.NewGuid().ToString(),
            ApplicationName = applicationName,
            ApplicationProject = applicationProject,
            ApplicationNamespace = applicationNamespace
        };

        return await pipeline.ExecuteAsync(async (ct) => await connectionManager.SendUnaryMessage(connectionId, request, ct), cancellationToken);
    }
}
