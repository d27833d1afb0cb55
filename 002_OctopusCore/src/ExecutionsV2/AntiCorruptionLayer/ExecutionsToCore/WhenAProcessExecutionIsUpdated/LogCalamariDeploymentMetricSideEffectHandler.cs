/*
 * Forwards a deployment metric side effect to ICalamariDataLogger.DeploymentMetric, passing the
 * operation ID, metric name and metric value unchanged. The call is synchronous, so the awaited
 * completed task only fits the async handler signature.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.Targets.Scripting;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

[Endpoint("CoreEndpoint")]
public class LogCalamariDeploymentMetricSideEffectHandler : IHandleMessages<LogCalamariDeploymentMetricSideEffect>
{
    private readonly ICalamariDataLogger calamariDataLogger;

    public LogCalamariDeploymentMetricSideEffectHandler(ICalamariDataLogger calamariDataLogger)
    {
        this.calamariDataLogger = calamariDataLogger;
    }

    public async Task Handle(LogCalamariDeploymentMetricSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle LogCalamariDeploymentMetricSideEffect");
#pragma warning disable CS1998
        await Task.CompletedTask;
        // The tracing activity is still open here, so the metric is recorded inside the handler's
        // span.
        calamariDataLogger.DeploymentMetric(message.OperationId, message.MetricName, message.MetricValue);
#pragma warning restore CS1998
    }
}
