
/*
 * A runbook run's name, its identifiers as plain strings, and its task status.
 */
namespace Octopus.Core.Features.EphemeralEnvironments.MessageContracts;

public record RunbookRunTaskDetails(string RunName, string RunbookId, string RunbookRunId, string RunbookSnapshotId, TaskStatus TaskStatus);
