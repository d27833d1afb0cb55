using Octopus.ServiceBus.Abstractions;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// A deployment metric that Calamari reported during an execution, to be written to the Calamari
/// data log on the core endpoint. The values stay the strings Calamari wrote.
/// </summary>
public class LogCalamariDeploymentMetricSideEffect : ISideEffect
{
    public string OperationId { get; set; } = "";
    public string MetricName { get; set; } = "";
    public string MetricValue { get; set; } = "";
}
