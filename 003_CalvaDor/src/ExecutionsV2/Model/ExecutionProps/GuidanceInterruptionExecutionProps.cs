/*
 * Bundles what a guidance interruption needs: the owning server task and space, related document
 * ids, the action's name and whether it must run, a task log, and a last-attempt flag.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps
{
    /// <summary>
    /// The record only stores CallbackOnExcludeGuidance; nothing here invokes it.
    /// </summary>
    public record GuidanceInterruptionExecutionProps(
        ServerTaskId ServerTaskId,
        SpaceId SpaceId,
        IReadOnlyCollection<string> RelatedDocumentIds,
        string ActionName,
        bool ActionIsRequiredToRun,
        Action CallbackOnExcludeGuidance,
        ITaskLog TaskLog,
        bool WasLastAttempt);
}
