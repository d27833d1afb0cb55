using System.Collections.Generic;
using NServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.Targets.Scripting;

namespace CalvaDor.ExecutionsV2.Model.CalamariExecutions;

/// <summary>
/// Logs Calamari data to a side effect and stores the collection of side effects for later saving.
/// </summary>
public class SideEffectCalamariDataLogger(List<IMessage> messages) : ICalamariDataLogger
{
    /// <summary>
    /// Each call adds one message to the shared list held by the caller, which saves the messages
    /// later; no lock is taken here.
    /// </summary>
    public void TimedOperation(string operationId, string operationName, string outcome, string durationMilliseconds)
    {
        messages.Add(new LogCalamariTimedOperationSideEffect {OperationId = operationId, OperationName = operationName, Outcome = outcome, DurationMilliseconds = durationMilliseconds});
    }

    public void DeploymentMetric(string operationId, string metricName, string metricValue)
    {
        messages.Add(new LogCalamariDeploymentMetricSideEffect {OperationId = operationId, MetricName = metricName, MetricValue = metricValue});
    }
}
