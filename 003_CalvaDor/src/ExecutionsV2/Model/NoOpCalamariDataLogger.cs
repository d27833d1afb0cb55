using Octopus.Core.Orchestration.Targets.Scripting;

namespace CalvaDor.ExecutionsV2.Model
{
    /// <summary>
    /// We don't write metrics to the server log.
    /// </summary>
    public class NoOpCalamariDataLogger : ICalamariDataLogger
    {
        /// <summary>
        /// Both methods deliberately drop their input, so callers may pass any values, including
        /// null.
        /// </summary>
        public void TimedOperation(string operationId, string operationName, string outcome, string durationMilliseconds)
        {
        }

        public void DeploymentMetric(string operationId, string metricName, string metricValue)
        {
        }
    }
}
