/*
 * Turns an AcquisitionTaskPlanDto into the matching domain AcquisitionTaskPlan by dispatching on
 * the DTO's runtime type to one mapper per plan kind. NotNullIfNotNull tells callers that a
 * non-null DTO yields a non-null plan.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquisitionTaskPlanDtoToAcquisitionTaskPlan
{
    [return: NotNullIfNotNull(nameof(dto))]
    public static AcquisitionTaskPlan? Map(AcquisitionTaskPlanDto? dto)
    {
        // Arms are tested top to bottom, so a subtype matches the first arm it fits. A new plan
        // DTO type needs its own arm here. Without one it reaches the throwing arm, whose message
        // names the runtime type, for example "Unsupported AcquisitionTaskPlanDto type: FooDto".
        return dto switch
        {
            null => null,
            NoWherePackageAcquisitionTaskPlanDto noWherePackageAcquisitionTaskPlanDto =>
                MapFromNoWherePackageAcquisitionTaskPlanDtoToNoWherePackageAcquisitionTaskPlan.Map(
                    noWherePackageAcquisitionTaskPlanDto),
            ServerPackageAcquisitionTaskPlanDto serverPackageAcquisitionTaskPlanDto =>
                MapFromServerPackageAcquisitionTaskPlanDtoToServerPackageAcquisitionTaskPlan.Map(
                    serverPackageAcquisitionTaskPlanDto),
            MachinePackageAcquisitionTaskPlanDto machinePackageAcquisitionTaskPlanDto =>
                MapFromMachinePackageAcquisitionTaskPlanDtoToMachinePackageAcquisitionTaskPlan.Map(
                    machinePackageAcquisitionTaskPlanDto),
            _ => throw new NotSupportedException("Unsupported AcquisitionTaskPlanDto type: " + dto.GetType().Name)
        };
    }
}
