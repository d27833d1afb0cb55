/*
 * Holds what resuming a step needs: its execution props, its task log, a factory for resuming each
 * action, and the step's interruptions.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.Model.ServerTasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record StepResumptionExecutionProps(StepExecutionProps StepExecutionProps,
                                           ITaskLog TaskLog,
                                           IActionResumptionExecutionFactory ActionResumptionExecutionFactory,
                                           IList<ExecutionsBaseInterruption> Interruptions)
{
    /// <summary>
    /// Both properties read through to StepExecutionProps.
    /// </summary>
    public ServerTaskId ServerTaskId => StepExecutionProps.ServerTaskId;

    public Extensibility.HostServices.Diagnostics.ITaskLogFactory TaskLogFactory =>
        StepExecutionProps.TaskLogFactory;
}
