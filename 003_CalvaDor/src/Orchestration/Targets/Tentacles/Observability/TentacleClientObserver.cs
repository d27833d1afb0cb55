/*
 * Receives tentacle client completion events and turns them into metrics and log lines. RPC-call
 * completions go straight to an internal RpcCallsMetricRecorder. File upload, file download and
 * script execution completions each go first to failure and retry logging, then to an operation
 * counter, all keyed by a fixed operation name.
 */
using Halibut;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;
using Octopus.Tentacle.Contracts.Logging;
using Octopus.Tentacle.Contracts.Observability;
using Octopus.Tentacle.Contracts.Observability.ClientServiceWrappers;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

/// <summary>
/// Observes <see cref="ClientOperationMetrics" /> and <see cref="RpcCallMetrics" />. This observer will convert these
/// into appropriate Octopus metrics, and provide interesting and useful logging.
/// </summary>
public class TentacleClientObserver : ITentacleClientObserver
{
    private readonly TentacleOperationMetricProducer tentacleOperationMetricProducer;
    private readonly ILogger logger;
    private readonly RpcCallsMetricRecorder rpcCallsMetricRecorder;

    public TentacleClientObserver(
        TentacleOperationMetricProducer tentacleOperationMetricProducer,
        HalibutCommunicationMetricProducer halibutCommunicationMetricProducer,
        ILogger logger
    )
    {
        this.tentacleOperationMetricProducer = tentacleOperationMetricProducer;
        this.logger = logger;
        // Built here with the two-argument constructor rather than passed in, so its log threshold
        // comes from the environment-backed feature and it logs through the same logger.
        rpcCallsMetricRecorder = new RpcCallsMetricRecorder(halibutCommunicationMetricProducer, logger);
    }

    public void RpcCallCompleted(RpcCallMetrics rpcCallMetrics, ITentacleClientTaskLog taskLog)
    {
        rpcCallsMetricRecorder.RecordRpcCalls(rpcCallMetrics);
    }

    public void UploadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog)
    {
        // The same name string feeds both the log and the metric, so changing it also changes the
        // metric label.
        LogClientOperation("File upload", clientOperationMetrics);
        CreateClientOperationMetrics("File upload", clientOperationMetrics);
    }

    public void DownloadFileCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog)
    {
        LogClientOperation("File download", clientOperationMetrics);
        CreateClientOperationMetrics("File download", clientOperationMetrics);
    }

    public void ExecuteScriptCompleted(ClientOperationMetrics clientOperationMetrics, ITentacleClientTaskLog taskLog)
    {
        LogClientOperation("Script execution", clientOperationMetrics);
        CreateClientOperationMetrics("Script execution", clientOperationMetrics);
    }

    /// <summary>
    /// Failure logging depends on the exception. A service invocation error, which the message
    /// reports as a failure on the tentacle, is logged as information. Any other
    /// HalibutClientException, or a cancelled operation, produces no failure log here, and
    /// everything else is logged as an error. The retry summary is written independently, for
    /// successes and failures alike.
    /// </summary>
    private void LogClientOperation(string clientOperationName, ClientOperationMetrics clientOperationMetrics)
    {
        if (!clientOperationMetrics.Succeeded)
        {
            if (clientOperationMetrics.Exception is Halibut.Exceptions.ServiceInvocationHalibutClientException)
            {
                logger.Information(clientOperationMetrics.Exception!, "{ClientOperation} failed on tentacle after {Duration}.",
                    clientOperationName, clientOperationMetrics.Duration);
            }
            else if (clientOperationMetrics.Exception is not HalibutClientException && !clientOperationMetrics.WasCancelled)
            {
                // Reached only for exceptions that are not Halibut client exceptions, and only
                // when the operation was not cancelled.
                logger.Error(clientOperationMetrics.Exception!, "{ClientOperation} failed between server and tentacle after {Duration}.",
                    clientOperationName, clientOperationMetrics.Duration);
            }
        }

        // Runs whether or not the operation succeeded, so a failed operation with retries can
        // produce two log lines.
        if (clientOperationMetrics.AnyRetriedRpcCalls())
        {
            logger.Information(
                "{ClientOperation} {SuccessStatus} after {RetryCount} RPC call retries. Duration {Duration}, with a max RPC call duration of {MaxRpcCallDuration}",
                clientOperationName,
                clientOperationMetrics.Succeeded ? "succeeded" : "failed",
                clientOperationMetrics.RetryCount(),
                clientOperationMetrics.Duration,
                clientOperationMetrics.MaxRpcCallDuration()
            );
        }
    }

    /// <summary>
    /// Exactly one counter is incremented per completed operation: the legacy one or the current
    /// one, depending on which service the metrics report was used.
    /// </summary>
    private void CreateClientOperationMetrics(string clientOperationName, ClientOperationMetrics clientOperationMetrics)
    {
        if (clientOperationMetrics.UsedLegacyService())
        {
            tentacleOperationMetricProducer.IncrementTotalLegacyOperationCount(clientOperationName);
        }
        else
        {
            tentacleOperationMetricProducer.IncrementTotalOperationCount(clientOperationName);
        }
    }
}
