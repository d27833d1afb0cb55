/*
 * Tags a Service Bus trace context with the server task and resilient-execution identifiers from
 * whichever of these ID interfaces the message implements, each under its own activity tag.
 */
using Octopus.Core.Infrastructure.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging;

public static class ServiceBusTraceContextExtensionMethods
{
    public static void CaptureResilientExecutionsDomainData(this ServiceBusTraceContext context, object message)
    {
        context.CaptureNonEmptyDomainData<IHaveServerTaskId>(message, ActivityTags.ServerTaskId, x => x.ServerTaskId.Value);
        context.CaptureNonEmptyDomainData<IHaveProcessExecutionId>(message, ActivityTags.ResilientExecutionsProcessExecutionId, x => x.ProcessExecutionId.Value);
        context.CaptureNonEmptyDomainData<IHaveStepExecutionId>(message, ActivityTags.ResilientExecutionsStepExecutionId, x => x.StepExecutionId.Value);
        // The machine execution ID can be absent, so ?. yields null rather than dereferencing a
        // missing value.
        context.CaptureNonEmptyDomainData<ICanHaveMachineExecutionId>(message, ActivityTags.ResilientExecutionsMachineExecutionId, x => x.MachineExecutionId?.Value);
    }
}
