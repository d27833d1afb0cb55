/*
 * Queries an Argo CD gateway for its details over a unary stream message and turns the reply into
 * an available health result. A missing stream connection is retried, and any other failure goes
 * straight to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;
using Polly;
using Polly.Retry;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck;

public class ArgoCDGatewayHealthRemoteFacade : IArgoCDGatewayHealthRemoteFacade
{
    readonly IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> connectionManager;

    public ArgoCDGatewayHealthRemoteFacade(IUnaryStreamConnectionManager<GetInfoResponse, GetInfoRequest> connectionManager)
    {
        this.connectionManager = connectionManager;
    }

    public async Task<ArgoCDGatewayHealthResult> CheckHealth(ArgoCDGateway argoCDGateway,
        CancellationToken cancellationToken)
    {
        // Only StreamConnectionNotFoundException is retried, up to 5 more times, with exponential,
        // jittered delays starting at 5 seconds. If the last retry still fails, that exception
        // reaches the caller, as does any other exception at once.
        var result = await new ResiliencePipelineBuilder<GetInfoResponse>()
            .AddRetry(new RetryStrategyOptions<GetInfoResponse>
                {
                    ShouldHandle = new PredicateBuilder<GetInfoResponse>()
                        .Handle<StreamConnectionNotFoundException>(),
                    MaxRetryAttempts = 5,
                    BackoffType = DelayBackoffType.Exponential,
                    UseJitter = true,
                    Delay = TimeSpan.FromSeconds(5)
                })
            .Build()
            .ExecuteAsync(async ct =>
            {
                // This lambda runs once per attempt, so each retry sends a request with a fresh
                // RequestId.
                var result = await connectionManager.SendUnaryMessage(
                    StreamConnectionId.FromGrpcClientId(argoCDGateway.GrpcClientId),
                    new GetInfoRequest { RequestId = Guid.NewGuid().ToString() }, ct);

                return result;
            }, cancellationToken);

        // The connection error is passed through so the record can derive the gateway's health
        // status from it.
        return new AvailableArgoCDGatewayHealthResult(result.GatewayVersion!, result.HelmChartVersion!,
            result.HelmReleaseName!, result.KubernetesNamespace!, result.ArgoCdVersion, result.ArgoCdConnectionError);
    }
}
