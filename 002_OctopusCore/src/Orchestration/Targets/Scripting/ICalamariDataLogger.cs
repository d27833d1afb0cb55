namespace Octopus.Core.Orchestration.Targets.Scripting;

/// <summary>
/// A logger for sending operational metric data back to the CalvaDor so that we can watch how the infrastructure
/// is performing in the field.  This is quite a small class, because the actual logging calls are just done using
/// a ScriptLogContext which directly writes the data as a special type of Service Message which are then interpreted
/// by the CalvaDor for upload to our Octopus.Data store.  You could treat this as an internal class, but it has
/// been exposed so its interactions could be more easily mocked for testing.
/// </summary>
public interface ICalamariDataLogger
{
    /// <summary>
    /// Values, including duration, are passed as strings and written out as service messages.
    /// </summary>
    void TimedOperation(string operationId, string operationName, string outcome, string durationMilliseconds);
    void DeploymentMetric(string operationId, string metricName, string metricValue);
}
