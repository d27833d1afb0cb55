/*
 * Maps a domain machine to its message DTO by sending it, according to its runtime type, to either
 * the deployment target mapper or the worker mapper.
 */
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using System.Diagnostics.CodeAnalysis;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsMachineToExecutionsMachineDto
    {
        [return: NotNullIfNotNull(nameof(machine))]
        public static ExecutionsMachineDto? Map(ExecutionsMachine? machine)
        {
            // Null returns null, as the attribute promises. The null arm precedes the discard arm
            // because that arm calls GetType, and any unknown machine subtype throws.
            return machine switch
            {
                null => null,
                ExecutionsDeploymentTarget target => MapFromExecutionsDeploymentTargetToExecutionsDeploymentTargetDto.Map(target),
                ExecutionsWorker worker => MapFromExecutionsWorkerToExecutionsExecutionsWorkerDto.Map(worker),
                _ => throw new NotSupportedException("Unsupported ExecutionsMachine type: " + machine.GetType().Name)
            };
        }
    }
}
