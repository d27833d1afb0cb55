using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

/// <summary>
/// A runbook run started to provision or deprovision an ephemeral environment, and the server task
/// that runs it, so the caller can follow the task.
/// </summary>
public record EphemeralEnvironmentRunbookRun(RunbookRunId RunbookRunId, ServerTaskId ServerTaskId);
