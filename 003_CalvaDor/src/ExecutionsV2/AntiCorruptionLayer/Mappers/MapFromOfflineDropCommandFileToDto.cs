/*
 * Builds an offline-drop command file DTO from the domain file by copying its path and contents
 * unchanged.
 */
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromOfflineDropCommandFileToDto
{
    public static OfflineDropCommandFileDto Map(OfflineDropCommandFile commandFile)
        => new OfflineDropCommandFileDto(commandFile.Path, commandFile.Contents);
}
