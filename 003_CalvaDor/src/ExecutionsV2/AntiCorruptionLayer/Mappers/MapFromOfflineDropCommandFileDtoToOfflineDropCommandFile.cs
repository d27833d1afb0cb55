/*
 * Builds a domain offline-drop command file from its DTO by passing path and contents straight
 * through.
 */
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOfflineDropCommandFileDtoToOfflineDropCommandFile
{
    public static OfflineDropCommandFile Map(OfflineDropCommandFileDto dto)
        => new OfflineDropCommandFile(dto.Path, dto.Contents);
}
