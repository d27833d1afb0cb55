/*
 * Sends runbook telemetry events for creation, for runs, for a retried run, for runs started from
 * a project trigger, and for a completed run. Every method is asynchronous and takes a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public interface IRunbookTelemetryService
{
    Task SendRunbookCreatedEvent(Project project, Runbook runbook, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a sequence of runs, so one call can report several runs; the retry event below takes a
    /// single run.
    /// </summary>
    Task SendRunbookRunEvent(Project project, Runbook runbook, IEnumerable<RunbookRun> runs, CancellationToken cancellationToken);
    Task SendRunbookRunRetryEvent(Project project, Runbook runbook, RunbookRun run, CancellationToken cancellationToken);
    Task SendRunbookRunFromTriggerEvent(Project project, Runbook runbook, ProjectTrigger trigger, IEnumerable<RunbookRun> runs, CancellationToken cancellationToken);
    /// <summary>
    /// Takes only the event, with no project or runbook, so any such details must come from the
    /// event itself.
    /// </summary>
    Task SendRunbookRunCompletedEvent(RunbookRunEventV2 runbookRunEvent, CancellationToken cancellationToken);
}
