/*
 * Builds ActionPackageReferenceName values from DTOs by copying ActionId, PackageReferenceName and
 * PackageReferenceReferenceId.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromActionPackageReferenceNameDtoToActionPackageReferenceName
{
    public static ActionPackageReferenceName Map(ActionPackageReferenceNameDto dto)
    {
        return new ActionPackageReferenceName(dto.ActionId, dto.PackageReferenceName, dto.PackageReferenceReferenceId);
    }

    /// <summary>
    /// Maps each element in order, so an empty array gives an empty array.
    /// </summary>
    public static ActionPackageReferenceName[] Map(ActionPackageReferenceNameDto[] dtos)
    {
        return dtos.Select(Map).ToArray();
    }
}
