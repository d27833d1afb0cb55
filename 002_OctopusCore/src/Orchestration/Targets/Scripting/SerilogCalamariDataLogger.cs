/*
 * Writes Calamari timed-operation and deployment-metric reports to Serilog as Information events,
 * each tagged with the operation id.
 */
using Serilog;

namespace Octopus.Core.Orchestration.Targets.Scripting
{
    public class SerilogCalamariDataLogger(ILogger logger) : ICalamariDataLogger
    {
        const string OperationIdLogPropertyName = "OperationId";

        public void TimedOperation(string operationId, string operationName, string outcome, string durationMilliseconds)
        {
            // ForContext returns an enriched logger for this single event and leaves the injected
            // logger unchanged, so the OperationId property does not carry over to later events.
            logger
                .ForContext(OperationIdLogPropertyName, operationId)
                .Information("Calamari Timed Operation {OperationName} finished as {Outcome} in {DurationMilliseconds}ms", operationName, outcome, durationMilliseconds);
        }

        public void DeploymentMetric(string operationId, string metricName, string metricValue)
        {
            // The metric value is logged as the string it was given, with no parsing.
            logger
                .ForContext(OperationIdLogPropertyName, operationId)
                .Information("Calamari Deployment Metric {MetricName} has value {MetricValue}", metricName, metricValue);
        }
    }
}
