/*
 * Forwards a timed operation side effect to ICalamariDataLogger.TimedOperation with its operation
 * ID, name, outcome and duration. It runs inside a tracing activity linked to the sender through
 * the message headers.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Orchestration.Targets.Scripting;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsUpdated;

[Endpoint("CoreEndpoint")]
public class LogCalamariTimedOperationSideEffectHandler : IHandleMessages<LogCalamariTimedOperationSideEffect>
{
    private readonly ICalamariDataLogger calamariDataLogger;

    public LogCalamariTimedOperationSideEffectHandler(ICalamariDataLogger calamariDataLogger)
    {
        this.calamariDataLogger = calamariDataLogger;
    }

    public async Task Handle(LogCalamariTimedOperationSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle LogCalamariTimedOperationSideEffect");
        await Task.CompletedTask;
        // DurationMilliseconds is passed as received; the handler does no unit conversion, so the
        // value must already be in milliseconds.
        calamariDataLogger.TimedOperation(message.OperationId, message.OperationName, message.Outcome, message.DurationMilliseconds);
    }
}
