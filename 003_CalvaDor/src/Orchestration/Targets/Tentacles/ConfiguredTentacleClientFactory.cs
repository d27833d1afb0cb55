/*
 * Builds a TentacleClient for one Tentacle endpoint by assembling its parts and handing them to
 * ITentacleClientFactory. Create first makes a Halibut ServiceEndPoint from the endpoint's URI and
 * thumbprint, the optional proxy and the runtime's timeouts, and lets the machine policy act on
 * it. It then picks a script observer backoff strategy for the endpoint and wraps the metric
 * producers and machine logger in an observer. Finally it turns the policy's RPC retry settings
 * into client options.
 */
using System;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using CalvaDor.Orchestration.Targets.Tentacles.Observability;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Retries;
using Octopus.Tentacle.Client.Scripts;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class ConfiguredTentacleClientFactory
{
    /// <summary>
    /// Passed to the client as the minimum number of attempts for interrupted long-running calls,
    /// separate from the retry duration.
    /// </summary>
    const int MinimumAttemptsForInterruptedLongRunningCalls = 3;
    readonly IScriptObserverBackoffStrategyFactory scriptObserverBackOffStrategyFactory;
    readonly HalibutCommunicationMetricProducer halibutCommunicationMetricProducer;
    readonly TentacleOperationMetricProducer tentacleOperationMetricProducer;
    readonly ITentacleClientFactory tentacleClientFactory;

    public ConfiguredTentacleClientFactory(ITentacleClientFactory tentacleClientFactory,
        TentacleOperationMetricProducer tentacleOperationMetricProducer,
        HalibutCommunicationMetricProducer halibutCommunicationMetricProducer,
        IScriptObserverBackoffStrategyFactory  scriptObserverBackOffStrategyFactory)
    {
        this.scriptObserverBackOffStrategyFactory = scriptObserverBackOffStrategyFactory;
        this.halibutCommunicationMetricProducer = halibutCommunicationMetricProducer;
        this.tentacleOperationMetricProducer = tentacleOperationMetricProducer;
        this.tentacleClientFactory = tentacleClientFactory;
    }

    public TentacleClient Create(
        IExecutionsTentacleEndpoint tentacleEndpoint,
        MachinePolicy policy,
        Proxy? proxy,
        IHalibutRuntime halibut,
        Serilog.ILogger loggerForMachine,
        bool isHealthCheck)
    {
        var serviceEndPoint = CreateServiceEndPoint(tentacleEndpoint, policy, proxy, halibut);

        // Polling endpoints get a different strategy from other endpoints, chosen by
        // ScriptObserverBackoffStrategyFactory.
        var scriptObserverBackOffStrategy = scriptObserverBackOffStrategyFactory.Create(tentacleEndpoint);
        var tentacleClientObserver = new TentacleClientObserver(
            tentacleOperationMetricProducer,
            halibutCommunicationMetricProducer,
            loggerForMachine);

        var retryStrategy = new RpcRetryPolicyStrategy();
        // A disabled policy makes RetryDuration return null, which becomes TimeSpan.Zero. An
        // enabled policy gives HealthCheckRetryDuration when isHealthCheck is true and
        // RetryDuration otherwise. MachineRpcCallRetryPolicy must be non-null, because Enabled is
        // read from it below.
        var retryDuration = retryStrategy.RetryDuration(policy.MachineRpcCallRetryPolicy, isHealthCheck) ?? TimeSpan.Zero;

        var clientOptions =
            new TentacleClientOptions(new RpcRetrySettings(
                    useAutomaticRetriesForLongRunningRequests: policy.MachineRpcCallRetryPolicy.Enabled,
                    maxRetryToAllowForLongRunningCalls: retryDuration),
                minimumAttemptsForInterruptedLongRunningCalls: MinimumAttemptsForInterruptedLongRunningCalls
            );

        return tentacleClientFactory.Create(serviceEndPoint, halibut, scriptObserverBackOffStrategy, tentacleClientObserver, clientOptions);
    }

    static ServiceEndPoint CreateServiceEndPoint(
        IExecutionsTentacleEndpoint tentacleEndpoint,
        MachinePolicy policy,
        Proxy? proxy,
        IHalibutRuntime halibut)
    {
        var serviceEndPoint = new ServiceEndPoint(
            tentacleEndpoint.Uri
            , tentacleEndpoint.Thumbprint
            , proxy?.ToProxyDetails()
            , halibut.TimeoutsAndLimits);

        // Runs after the endpoint is constructed so the policy acts on the built object, and that
        // same object is returned.
        policy.ApplyTo(serviceEndPoint);
        return serviceEndPoint;
    }
}
