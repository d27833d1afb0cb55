/*
 * Record pairing a runbook snapshot's id and name, compared by value.
 */
namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts;

public record LibraryVariableSetRunbookSnapshotUsageEntry(string SnapshotId, string SnapshotName);
