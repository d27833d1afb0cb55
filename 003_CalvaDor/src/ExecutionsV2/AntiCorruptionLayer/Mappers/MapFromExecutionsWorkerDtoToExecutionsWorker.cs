/*
 * Rebuilds an ExecutionsWorker from its package-acquisition DTO. Scalar fields are read into
 * locals, while the endpoint and the precheck go through their own mappers. Everything is then
 * passed positionally to the ExecutionsWorker constructor.
 */
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.Machines.Mappers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using Octopus.Versioning.Semver;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers
{
    public static class MapFromExecutionsWorkerDtoToExecutionsWorker
    {
        public static ExecutionsWorker Map(
            ExecutionsWorkerDto dto)
        {
            // The locals are named copies of DTO fields; IsDynamicWorker, WorkerPoolIds and
            // Precheck are read directly inside the constructor call.
            var id = dto.Id;
            var name = dto.Name;
            var endpoint = MapFromEndpointDtoToExecutionsEndpoint.Map(dto.EndpointDto);
            var isInProcess = dto.IsInProcess;
            var isDisabled = dto.IsDisabled;
            var version = dto.SemanticVersion;
            var healthStatus = dto.HealthStatus;
            var healthLastChecked = dto.HealthLastChecked;
            var machinePolicyId = dto.MachinePolicyId;
            var slug = dto.Slug;
            var isRunningInContainer = dto.IsRunningInContainer;
            var operatingSystem = dto.OperatingSystem;
            var architecture = dto.Architecture;

            // Order matters here. This constructor takes isInProcess and isDisabled before
            // version, while the reverse mapper's DTO constructor takes version before
            // IsInProcess, so the argument lists cannot be copied from one to the other.
            return new ExecutionsWorker(
                id, name,
                endpoint,
                isInProcess,
                isDisabled,
                version,
                healthStatus,
                healthLastChecked,
                machinePolicyId,
                dto.IsDynamicWorker,
                slug,
                isRunningInContainer,
                operatingSystem,
                architecture,
                dto.WorkerPoolIds,
                MapFromMachinePrecheckDtoToMachinePrecheck.Map(dto.Precheck)
            );
        }
    }
}
