/*
 * Builds ActionPackageReferenceNameDto values from the domain type by copying the action id,
 * reference name and reference id.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromActionPackageReferenceNameToActionPackageReferenceNameDto
{
    public static ActionPackageReferenceNameDto Map(ActionPackageReferenceName actionPackageReferenceName)
    {
        return new ActionPackageReferenceNameDto(
            actionPackageReferenceName.ActionId,
            actionPackageReferenceName.PackageReferenceName,
            actionPackageReferenceName.PackageReferenceReferenceId
        );
    }

    /// <summary>
    /// Uses the single-item overload on each element and preserves order. An empty array returns an
    /// empty array.
    /// </summary>
    public static ActionPackageReferenceNameDto[] Map(ActionPackageReferenceName[] actionPackageReferenceNames)
    {
        return actionPackageReferenceNames.Select(Map).ToArray();
    }
}
