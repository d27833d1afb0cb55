/*
 * Rebuilds a package acquisition context from its DTO, copying the project, snapshot, environment
 * and tenant fields. A null DTO returns null.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromPackageAcquisitionContextDtoToPackageAcquisitionContext
{
    [return: NotNullIfNotNull("dto")]
    public static PackageAcquisitionContext? Map(PackageAcquisitionContextDto? dto)
    {
        if (dto is null) return null;

        // Null and empty tenant ids both become a null tenant, so "" never reaches ToTenantId; any
        // other text is converted to a typed tenant id.
        var tenantId = string.IsNullOrEmpty(dto.TenantId)
            ? null
            : TenantIdExtensionMethods.ToTenantId(dto.TenantId);

        return new PackageAcquisitionContext(
            dto.ProjectId,
            dto.ProjectName,
            dto.SnapshotIdentifier,
            dto.EnvironmentId,
            dto.EnvironmentName,
            tenantId,
            dto.TenantName);
    }
}
