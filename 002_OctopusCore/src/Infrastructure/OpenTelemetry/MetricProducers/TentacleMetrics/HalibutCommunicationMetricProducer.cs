/*
 * Bundles the instruments for outgoing RPC calls and gives callers one method per event: call
 * counts and communication errors per method name, success and failure timings, and active calls.
 * Every instrument tags its values with a Method key, so each reported series covers one RPC
 * method. All state lives in the helper objects, and UpdateMetrics does nothing.
 */
using System.Diagnostics.Metrics;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;

using TimedEvents = Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters.GroupOfTimedEventMetricsAggregator;

namespace Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.TentacleMetrics
{
    /// <summary>
    /// Produces measurements re Tentacle RPC Calls.
    /// </summary>
    public class HalibutCommunicationMetricProducer : IMetricProducer
    {
        /// <summary>
        /// These are cumulative per-method counts of every call and of communication failures. They
        /// never reset, so the reported values grow over the process lifetime.
        /// </summary>
        private readonly GroupOfCounters halibutTotalRpcCountByType;
        private readonly GroupOfCounters halibutCommunicationErrorsEncountered;

        /// <summary>
        /// Timing aggregators for successful and failed calls. clearOnObservation is handed to both
        /// of them and to no other instrument.
        /// </summary>
        private readonly TimedEvents halibutSuccessfulRpcTime;
        private readonly TimedEvents halibutFailedRpcTime;

        /// <summary>
        /// Reports, per method, the peak number of concurrent calls since the last observation
        /// rather than the current count.
        /// </summary>
        private readonly ActiveRpcCallsByMethod halibutActiveRpcCallsByMethod;

        public HalibutCommunicationMetricProducer(Meter meter, bool clearOnObservation = true)
        {
            halibutCommunicationErrorsEncountered = new GroupOfCounters(
                meter,
                "octopus_tentacle_halibut_RPC_communication_errors",
                "Method",
                description: "Total number of RPC calls made to tentacle which failed because of a communication error.");

            halibutTotalRpcCountByType = new GroupOfCounters(
                meter,
                "octopus_tentacle_halibut_total_RPC_by_method",
                "Method",
                description: "Total number of RPC calls made to tentacle successful or otherwise.");

            halibutSuccessfulRpcTime = new TimedEvents(
                meter,
                "octopus_tentacle_halibut_RPC_time_successful",
                "Method",
                unit: "ms",
                description: "Timings of successful RPC calls made to tentacle.",
                clearOnObservation: clearOnObservation);

            halibutFailedRpcTime = new TimedEvents(
                meter, "octopus_tentacle_halibut_RPC_time_failed",
                "Method",
                "ms",
                "Timings of failed RPC calls made to tentacle.",
                clearOnObservation);

            halibutActiveRpcCallsByMethod = new ActiveRpcCallsByMethod(
                meter, "octopus_tentacle_halibut_RPC_active_calls", "Method",
                "Total number of RPC calls that are currently happening.");
        }

        /// <summary>
        /// Only adds to the total. Failures and timings are recorded by separate calls, so one RPC
        /// may need several of these methods.
        /// </summary>
        public void IncrementRpcCallCount(string rpcCallName)
        {
            halibutTotalRpcCountByType.IncrementCounter(rpcCallName);
        }

        public void IncrementRpcCommunicationFailureCount(string calledMethod)
        {
            halibutCommunicationErrorsEncountered.IncrementCounter(calledMethod);
        }

        public void RecordSuccessfulRpcTime(string methodName, TimeSpan timeSpan)
        {
            halibutSuccessfulRpcTime.RecordTime(methodName, timeSpan);
        }

        public void RecordFailedRpcTime(string methodName, TimeSpan timeSpan)
        {
            halibutFailedRpcTime.RecordTime(methodName, timeSpan);
        }

        /// <summary>
        /// Must be matched by a StopCall with the same name. A StopCall with no matching start
        /// still creates the entry and takes its active count below zero.
        /// </summary>
        public void StartCall(string rpcName)
        {
            halibutActiveRpcCallsByMethod.StartCall(rpcName);
        }

        public void StopCall(string rpcName)
        {
            halibutActiveRpcCallsByMethod.StopCall(rpcName);
        }

        public async Task UpdateMetrics(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
        }
    }
}
