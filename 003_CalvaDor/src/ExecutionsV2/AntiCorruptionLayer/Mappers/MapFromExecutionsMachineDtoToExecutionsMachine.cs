/*
 * Maps a machine DTO to the domain machine by sending it, according to its runtime type, to either
 * the deployment target mapper or the worker mapper.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsMachineDtoToExecutionsMachine
    {
        [return: NotNullIfNotNull(nameof(dto))]
        public static ExecutionsMachine? Map(ExecutionsMachineDto? dto)
        {
            // The null arm must stay ahead of the discard arm, which calls GetType on the input.
            // Other unknown subtypes throw NotSupportedException.
            return dto switch
            {
                null => null,
                ExecutionsDeploymentTargetDto target => MapFromExecutionsDeploymentTargetDtoToExecutionsDeploymentTarget.Map(target),
                ExecutionsWorkerDto worker => MapFromExecutionsWorkerDtoToExecutionsWorker.Map(worker),
                _ => throw new NotSupportedException("Unsupported ExecutionsMachineDto type: " + dto.GetType().Name)
            };
        }
    }
}
