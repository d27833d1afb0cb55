/*
 * Turns named service bus measurements into OpenTelemetry instruments. Callers pass one of the
 * internal name constants: RecordDuration sends durations to one of five aggregators in whole
 * milliseconds, and RecordSignal adds one to one of four counters. An unknown name is logged as a
 * warning and dropped, not thrown. All instruments come from the single Meter passed to the
 * constructor, and UpdateMetrics does no work.
 */
using System;
using System.Diagnostics.Metrics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers;
using Octopus.Core.Infrastructure.OpenTelemetry.MetricProducers.Meters;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers
{
    public class ServiceBusMetricProducer : IMetricProducer
    {
        /// <summary>
        /// These strings are the keys that callers must pass, and they are matched exactly,
        /// including case and spacing, by the switches below.
        /// </summary>
        internal const string ProcessingTimeName = "Processing Time";
        internal const string CriticalTimeName = "Critical Time";
        internal const string HandlerTimeName = "Handler Time";
        internal const string QueueWaitTimeName = "Queue Wait Time";
        internal const string LockWaitTimeName = "Lock Wait Time";
        internal const string RetriesName = "Retries";
        internal const string FailuresName = "# of msgs failures / sec";
        internal const string FetchesName = "# of msgs pulled from the input queue /sec";
        internal const string SuccessName = "# of msgs successfully processed / sec";

        /// <summary>
        /// There is one aggregator per duration name, and each is created once here with a distinct
        /// metric name and milliseconds as its unit.
        /// </summary>
        readonly MeasurementAggregator processingTime;
        readonly MeasurementAggregator criticalTime;
        readonly MeasurementAggregator handlerTime;
        readonly MeasurementAggregator queueWaitTime;
        readonly MeasurementAggregator lockWaitTime;
        readonly Counter<int> retries;
        readonly Counter<int> failures;
        readonly Counter<int> fetches;
        readonly Counter<int> success;
        readonly ILogger logger;

        public ServiceBusMetricProducer(Meter meter, ILogger logger)
        {
            processingTime = new MeasurementAggregator(meter, "octopus_servicebus_processingtime", "ms", "The time it took to successfully process a message, from the time it was dequeued.");
            criticalTime = new MeasurementAggregator(meter, "octopus_servicebus_criticaltime", "ms", "The time it took from sending to processing the message.");
            handlerTime = new MeasurementAggregator(meter, "octopus_servicebus_handlertime", "ms", "The time it took for a message to be handled by a handler.");
            queueWaitTime = new MeasurementAggregator(meter, "octopus_servicebus_queuetime", "ms", "The time a message waited in the message queue before being processed.");
            lockWaitTime = new MeasurementAggregator(
                meter, 
                "octopus_servicebus_locktime", 
                "ms", 
                "The time a message waited for a lock before being processed.");
            // The retries counter is the only counter created without a unit argument.
            retries = meter.CreateCounter<int>("octopus_servicebus_retries", description: "The number of retries.");
            failures = meter.CreateCounter<int>("octopus_servicebus_failures", "count", "The number of messages failed to process.");
            fetches = meter.CreateCounter<int>("octopus_servicebus_fetches", "count", "The number of messages pulled from the queue.");
            success = meter.CreateCounter<int>("octopus_servicebus_success", "count", "The number of messages successfully processed.");
            this.logger = logger;
        }

        /// <summary>
        /// The name picks the aggregator, and the value is cast to long, which drops fractions:
        /// 12.9 ms is recorded as 12.
        /// </summary>
        public void RecordDuration(string name, TimeSpan timeSpan)
        {
            switch (name)
            {
                case ProcessingTimeName: processingTime.Record((long)timeSpan.TotalMilliseconds); break;
                case CriticalTimeName: criticalTime.Record((long)timeSpan.TotalMilliseconds); break;
                case HandlerTimeName: handlerTime.Record((long)timeSpan.TotalMilliseconds); break;
                case QueueWaitTimeName: queueWaitTime.Record((long)timeSpan.TotalMilliseconds); break;
                case LockWaitTimeName: lockWaitTime.Record((long)timeSpan.TotalMilliseconds); break;
                // A name with no mapping records nothing, so the only trace of it is this warning.
                default: logger.Warning("Could not find mapping to metric for {DurationNameToMetric}", name); break;
            }
        }

        /// <summary>
        /// Each recognised signal adds one to its counter, with no tags attached.
        /// </summary>
        public void RecordSignal(string name)
        {
            switch (name)
            {
                case RetriesName: retries.Add(1); break;
                case FailuresName: failures.Add(1); break;
                case FetchesName: fetches.Add(1); break;
                case SuccessName: success.Add(1); break;
                // An unknown signal name is logged and otherwise ignored, so callers never see an
                // exception.
                default: logger.Warning("Could not find mapping to metric name for {SignalNameToMetric}", name); break;
            }
        }

        /// <summary>
        /// All values are pushed when they are recorded, so there is nothing to update here.
        /// </summary>
        public Task UpdateMetrics(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
