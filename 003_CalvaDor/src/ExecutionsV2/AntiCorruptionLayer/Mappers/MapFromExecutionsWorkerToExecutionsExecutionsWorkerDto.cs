/*
 * Produces the service bus ExecutionsWorkerDto from a domain ExecutionsWorker, the reverse of the
 * DTO-to-worker mapper. The endpoint and the precheck are converted by their DTO mappers, and the
 * other fields are passed positionally.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsWorkerToExecutionsExecutionsWorkerDto
    {
        public static ExecutionsWorkerDto Map(
            ExecutionsWorker worker)
        {
            // Version comes before IsInProcess, and the pool ids come last after IsDynamicWorker,
            // so the order follows the DTO constructor rather than the worker's.
            return new ExecutionsWorkerDto(
                worker.Id,
                worker.Name,
                MapFromExecutionsEndpointToEndpointDto.Map(worker.Endpoint),
                worker.Version,
                worker.IsInProcess,
                worker.IsDisabled,
                worker.HealthStatus,
                worker.HealthLastChecked,
                worker.MachinePolicyId,
                worker.Slug,
                worker.IsRunningInContainer,
                worker.OperatingSystem,
                worker.Architecture,
                MapFromMachinePrecheckToMachinePrecheckDto.Map(worker.Precheck),
                worker.IsDynamicWorker,
                worker.ExecutionsWorkerPoolIds
            );
        }
    }
}
