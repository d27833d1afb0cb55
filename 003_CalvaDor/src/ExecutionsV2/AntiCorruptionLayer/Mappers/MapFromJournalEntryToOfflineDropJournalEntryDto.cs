/*
 * Copies an offline drop journal entry into its DTO field by field, with no conversion of any
 * value.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromJournalEntryToOfflineDropJournalEntryDto
{
    /// <summary>
    /// The nine values are passed by position, so their order must match the
    /// OfflineDropJournalEntryDto constructor. For example, swapping InstalledOn and DroppedTo
    /// would still compile only if their types matched.
    /// </summary>
    public static OfflineDropJournalEntryDto Map(JournalEntry journalEntry)
        => new(journalEntry.Id,
               journalEntry.EnvironmentId,
               journalEntry.TenantId,
               journalEntry.ProjectId,
               journalEntry.PackageId,
               journalEntry.PackageVersion,
               journalEntry.RetentionPolicySet,
               journalEntry.InstalledOn,
               journalEntry.DroppedTo);
}
