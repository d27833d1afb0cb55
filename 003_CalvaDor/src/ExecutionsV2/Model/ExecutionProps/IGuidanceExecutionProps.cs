/*
 * Bundles the inputs a guidance interruption uses: the server task and space ids, whether guidance
 * is enabled, the action's name and whether it must run, and related document ids. It also carries
 * a task log correlation id and factory, a callback for excluding guidance, and the factory that
 * creates the guidance interruption execution.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public interface IGuidanceExecutionProps
{
    ServerTaskId ServerTaskId { get; }
    SpaceId SpaceId { get; }
    bool GuidanceIsEnabled { get; }
    CorrelationId TaskLogForActionAndTargetCorrelationId { get; }
    IReadOnlyCollection<string> RelatedDocumentIds { get; }
    string ActionName { get; }
    bool ActionIsRequiredToRun { get; }
    System.Action CallbackOnExcludeGuidance { get; }

    Executions.BaseGuidanceInterruptionExecution.Factory
        GuidanceInterruptionExecutionFactory { get; }

    ITaskLogFactory TaskLogFactory { get; }
}
