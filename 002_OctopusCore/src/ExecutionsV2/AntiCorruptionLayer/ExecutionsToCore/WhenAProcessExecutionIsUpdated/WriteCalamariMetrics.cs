/*
 * Forwards Calamari timed-operation and deployment-metric side-effect messages from the bus to
 * ICalamariDataLogger. Both handlers do the same two steps. First they start a tracing activity
 * linked from the incoming message headers. Then they pass the message fields to one synchronous
 * logger call.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.Targets.Scripting;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

[Endpoint("CoreEndpoint")]
public class WriteCalamariMetrics : IHandleMessages<LogCalamariTimedOperationSideEffect>,
    IHandleMessages<LogCalamariDeploymentMetricSideEffect>
{
    readonly ICalamariDataLogger calamariDataLogger;

    public WriteCalamariMetrics(ICalamariDataLogger calamariDataLogger)
    {
        this.calamariDataLogger = calamariDataLogger;
    }

    public async Task Handle(LogCalamariTimedOperationSideEffect message, IMessageHandlerContext context)
    {
        // The using declaration disposes the activity when the method returns, so the activity's
        // span covers the logger call.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle LogCalamariTimedOperationSideEffect" );
        // This awaits an already-completed task, so execution continues straight into the logger
        // call without yielding.
        await Task.CompletedTask;
        calamariDataLogger.TimedOperation(message.OperationId, message.OperationName, message.Outcome, message.DurationMilliseconds);
    }

    public async Task Handle(LogCalamariDeploymentMetricSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle LogCalamariDeploymentMetricSideEffect" );
        await Task.CompletedTask;
        calamariDataLogger.DeploymentMetric(message.OperationId, message.MetricName, message.MetricValue);
    }
}
