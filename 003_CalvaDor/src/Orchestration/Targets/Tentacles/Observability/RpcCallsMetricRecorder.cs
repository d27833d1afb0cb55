/*
 * Records per-attempt RPC metrics on a Halibut communication metric producer and logs attempts
 * whose duration reaches a threshold. RecordRpcCalls counts each attempt, then sends successes to
 * the success-duration path and failures to the failure-duration and communication-error paths.
 * The threshold is fixed for the life of the instance.
 */
using System;
using Halibut.Diagnostics;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;
using Octopus.Tentacle.Contracts.Observability;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public class RpcCallsMetricRecorder
{
    private readonly HalibutCommunicationMetricProducer halibutCommunicationMetricProducer;
    //Sometimes we cannot rely on the Halibut observer to tell us when and RPC call is active, as a protocol handshake maybe needed, so the call has not
    //yet been sent to a Tentacle.
    // Halibut TCP Client
    // Handshake -> RPC Call -> Halibut Tentacle -> Run the RPC call -> Response -> Halibut TCP Client -> Octopus Client -> Octopus Observer
    private readonly TimeSpan logCallsThatRunForThisDurationOrLonger;
    private readonly ILogger logger;

    /// <summary>
    /// Takes the threshold from the environment-backed feature, which defaults to one day when the
    /// variable is unset, so by default only calls lasting a day or more are logged.
    /// </summary>
    public RpcCallsMetricRecorder(HalibutCommunicationMetricProducer halibutCommunicationMetricProducer, ILogger logger) :
        this(halibutCommunicationMetricProducer, new LogTentacleRpcTimedOperationsDurationFeature().Duration(), logger)
    {
    }

    public RpcCallsMetricRecorder(HalibutCommunicationMetricProducer halibutCommunicationMetricProducer, TimeSpan logCallsThatRunForThisDurationOrLonger, ILogger logger)
    {
        this.halibutCommunicationMetricProducer = halibutCommunicationMetricProducer;
        this.logger = logger.ForContext<RpcCallsMetricRecorder>();
        this.logCallsThatRunForThisDurationOrLonger = logCallsThatRunForThisDurationOrLonger;
    }

    /// <summary>
    /// An empty Attempts list records nothing. Every attempt, retries included, increments the call
    /// count, so three attempts of one call add three.
    /// </summary>
    public void RecordRpcCalls(RpcCallMetrics rpcCallMetrics)
    {
        foreach (var rpcCall in rpcCallMetrics.Attempts)
        {
            RecordIndividualRpcAttempt(rpcCallMetrics.RpcCall.ToString(), rpcCall);
        }
    }

    private void RecordIndividualRpcAttempt(string rpcCallName, TimedOperation individualRpcAttempt)
    {
        halibutCommunicationMetricProducer.IncrementRpcCallCount(rpcCallName);

        if (individualRpcAttempt.Succeeded)
        {
            RecordSuccessfulRpcCallDuration(rpcCallName, individualRpcAttempt.Duration);
            return;
        }

        // Failed attempts are expected to carry an exception; the error path below still returns
        // early if it is null.
        RecordFailedRpcCallDuration(rpcCallName, individualRpcAttempt.Duration, individualRpcAttempt.Exception!);
        RecordRpcAttemptError(rpcCallName, individualRpcAttempt.Exception);
    }

    /// <summary>
    /// Only exceptions that Halibut classifies as network errors or unknown errors increment the
    /// communication-failure count. Any other classification, or a null exception, records nothing.
    /// </summary>
    public void RecordRpcAttemptError(string targetMethod, Exception? halibutException)
    {
        if (halibutException == null)
        {
            return;
        }

        var exceptionType = halibutException.IsNetworkError();
        if (exceptionType is HalibutNetworkExceptionType.IsNetworkError or HalibutNetworkExceptionType.UnknownError)
        {
            halibutCommunicationMetricProducer.IncrementRpcCommunicationFailureCount(targetMethod);
        }
    }

    /// <summary>
    /// The duration metric is always recorded, but the log line is written only when ShouldLog
    /// passes. For example, with a 5000 ms threshold a 5000 ms call is logged and a 4999 ms call is
    /// not.
    /// </summary>
    public void RecordSuccessfulRpcCallDuration(string targetMethod, TimeSpan duration)
    {
        halibutCommunicationMetricProducer.RecordSuccessfulRpcTime(targetMethod, duration);
        if (ShouldLog(duration))
        {
            logger.Information("Halibut RPC to tentacle calling {Method} {Outcome} after {Elapsed:000}ms.",
                targetMethod, "succeeded", duration.TotalMilliseconds);
        }
    }

    public void RecordFailedRpcCallDuration(string targetMethod, TimeSpan duration, Exception exception)
    {
        halibutCommunicationMetricProducer.RecordFailedRpcTime(targetMethod, duration);
        if (ShouldLog(duration))
        {
            logger.Information(exception, "Halibut RPC to tentacle calling {Method} {Outcome} after {Elapsed:000}ms.",
                targetMethod, "failed", duration.TotalMilliseconds);
        }
    }

    /// <summary>
    /// TimeSpan.Duration() returns the absolute value, so a negative threshold behaves like its
    /// positive magnitude, and the comparison is inclusive.
    /// </summary>
    private bool ShouldLog(TimeSpan operationRunTime)
    {
        return operationRunTime >= logCallsThatRunForThisDurationOrLonger.Duration();
    }
}
