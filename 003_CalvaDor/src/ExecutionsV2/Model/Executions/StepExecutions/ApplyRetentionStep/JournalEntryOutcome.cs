/*
 * Pairs an execution outcome with optional journal entries; Completed holds only when the outcome
 * is complete and entries are non-null.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public record JournalEntryOutcome(ExecutionOutcome ExecutionOutcome, List<JournalEntry>? JournalEntries)
{
    [MemberNotNullWhen(true, nameof(JournalEntries))]
    public bool Completed => ExecutionOutcome.IsComplete && JournalEntries != null;
}
