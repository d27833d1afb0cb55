/*
 * Carries the inputs an interruption execution receives: the server task, related document ids,
 * action details, a guidance-exclusion callback, task log and last-attempt flag.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record InterruptionExecutionProps(
    ServerTaskId ServerTaskId,
    IReadOnlyCollection<string> RelatedDocumentIds,
    string ActionName,
    bool ActionIsRequiredToRun,
    Action CallbackOnExcludeGuidance,
    ITaskLog TaskLog,
    bool WasLastAttempt);
