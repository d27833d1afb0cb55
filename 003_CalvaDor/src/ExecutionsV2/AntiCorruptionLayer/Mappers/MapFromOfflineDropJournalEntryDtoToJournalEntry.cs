/*
 * Rebuilds an offline-drop journal entry from its DTO, copying every field into the constructor.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOfflineDropJournalEntryDtoToJournalEntry
{
    public static JournalEntry Map(OfflineDropJournalEntryDto dto)
    {
        // The arguments are positional, so their order must match the JournalEntry constructor.
        return new JournalEntry(
            dto.Id,
            dto.EnvironmentId,
            dto.TenantId,
            dto.ProjectId,
            dto.PackageId,
            dto.PackageVersion,
            dto.RetentionPolicySet,
            dto.InstalledOn,
            dto.DroppedTo);
    }
}
