/*
 * Gives disposable access to logs per trigger and per project. A caller can fetch one log, run the
 * same action on the logs of many triggers (optionally receiving each trigger), and call Finish
 * when a trigger is done.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.Logging.ProjectTrigger;

public interface ITriggerLogs : IDisposable
{
    void Finish(IHaveProjectTriggerId trigger);
    ILog GetLogForTrigger(IHaveProjectTriggerId trigger);
    void WriteToLogsForTriggers<T>(IEnumerable<T> triggers, Action<ILog> logAction) where T : IHaveProjectTriggerId;
    void WriteToLogsForTriggers<T>(IEnumerable<T> triggers, Action<ILog, T> logAction) where T : IHaveProjectTriggerId;
    ILog GetLogForProject(ProjectId projectId);
}
