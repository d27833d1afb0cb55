/*
 * Pairs the shared guidance interruption props with an external interruption id in one immutable
 * positional record.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    public record GuidanceInterruptionCreationExecutionProps(GuidanceInterruptionExecutionProps GuidanceInterruptionExecutionProps, ExternalInterruptionId ExternalInterruptionId);
}
