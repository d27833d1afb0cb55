/*
 * Turns a domain AcquisitionTaskPlan into its DTO by dispatching on the runtime type. It mirrors
 * the reverse mapper arm for arm.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromAcquisitionTaskPlanToAcquisitionTaskPlanDto
{
    [return: NotNullIfNotNull(nameof(acquisitionTaskPlan))]
    public static AcquisitionTaskPlanDto? Map(AcquisitionTaskPlan? acquisitionTaskPlan)
    {
        // Null passes through to satisfy NotNullIfNotNull. A plan type with no arm throws
        // NotSupportedException naming that type, so both directions must gain an arm together.
        return acquisitionTaskPlan switch
        {
            null => null,
            NoWherePackageAcquisitionTaskPlan noWherePackageAcquisitionTaskPlan => MapFromNoWherePackageAcquisitionTaskPlanToNoWherePackageAcquisitionTaskPlanDto.Map(noWherePackageAcquisitionTaskPlan),
            ServerPackageAcquisitionTaskPlan serverPackageAcquisitionTaskPlan => MapFromServerPackageAcquisitionTaskPlanToServerPackageAcquisitionTaskPlanDto.Map(serverPackageAcquisitionTaskPlan),
            MachinePackageAcquisitionTaskPlan machinePackageAcquisitionTaskPlan => MapFromMachinePackageAcquisitionTaskPlanToMachinePackageAcquisitionTaskPlanDto.Map(machinePackageAcquisitionTaskPlan),
            _ => throw new NotSupportedException("Unsupported AcquisitionTaskPlan type: " + acquisitionTaskPlan.GetType().Name)
        };
    }
}
