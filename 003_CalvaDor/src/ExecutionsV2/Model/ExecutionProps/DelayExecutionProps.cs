/*
 * Immutable holder for a delay step: the wait duration, plus the step props and the step and
 * machine execution ids it applies to.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class DelayExecutionProps
{
    public DelayExecutionProps(
        TimeSpan delayDuration,
        StepExecutionProps stepExecutionProps,
        StepExecutionId stepExecutionId,
        MachineExecutionId machineExecutionId
    )
    {
        // Plain assignments with no null or range checks, so a zero or negative span is stored
        // unchanged.
        DelayDuration = delayDuration;
        StepExecutionProps = stepExecutionProps;
        StepExecutionId = stepExecutionId;
        MachineExecutionId = machineExecutionId;
    }

    public TimeSpan DelayDuration { get; }
    public StepExecutionProps StepExecutionProps { get; }
    public StepExecutionId StepExecutionId { get; }
    public MachineExecutionId MachineExecutionId { get; }
}
