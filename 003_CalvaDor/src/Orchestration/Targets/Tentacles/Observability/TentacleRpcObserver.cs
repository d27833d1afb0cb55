/*
 * Reports the start and stop of each Halibut RPC call to the communication metric producer,
 * identifying calls by service and method name rather than by request id.
 */
using Halibut.Transport.Observability;
using Halibut.Transport.Protocol;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public class TentacleRpcObserver : IRpcObserver
{
    private readonly HalibutCommunicationMetricProducer halibutCommunicationMetricProducer;

    public TentacleRpcObserver(
        HalibutCommunicationMetricProducer halibutCommunicationMetricProducer
    )
    {
        this.halibutCommunicationMetricProducer = halibutCommunicationMetricProducer;
    }
    
    public void StartCall(RequestMessage request)
    {
        var rpcName = ToRpcName(request);
        halibutCommunicationMetricProducer.StartCall(rpcName);
    }

    public void StopCall(RequestMessage request)
    {
        var rpcName = ToRpcName(request);
        halibutCommunicationMetricProducer.StopCall(rpcName);
    }

    /// <summary>
    /// Joins service and method with a dot, so service "Files" and method "Upload" give
    /// "Files.Upload", the same format InFlightRpcDetails.RpcName produces.
    /// </summary>
    internal static string ToRpcName(RequestMessage request) => request.ServiceName + "." + request.MethodName;
}
