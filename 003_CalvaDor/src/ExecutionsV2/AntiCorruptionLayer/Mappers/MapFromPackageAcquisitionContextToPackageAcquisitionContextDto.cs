/*
 * Turns a domain package acquisition context into its DTO, copying each field. Null input returns
 * null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageAcquisitionContextToPackageAcquisitionContextDto
{
    [return: NotNullIfNotNull("context")]
    public static PackageAcquisitionContextDto? Map(PackageAcquisitionContext? context)
    {
        if (context is null) return null;

        // A null tenant id stays null in the DTO; a present one is sent as its string form, which
        // the reverse mapper converts back.
        return new PackageAcquisitionContextDto(
            context.ProjectId,
            context.ProjectName,
            context.SnapshotIdentifier,
            context.EnvironmentId,
            context.EnvironmentName,
            context.TenantId?.ToString(),
            context.TenantName);
    }
}
