/*
 * Extends the shared guidance interruption props with both the external id and the executions
 * interruption id, plus a ShouldWait flag.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    public record GuidanceWaitForInterruptionExecutionProps(
        GuidanceInterruptionExecutionProps GuidanceInterruptionExecutionProps,
        ExternalInterruptionId ExternalInterruptionId,
        ExecutionsInterruptionId InterruptionId,
        bool ShouldWait);
}
