/*
 * Converts a domain Worker into the WorkerDto message. The endpoint goes through
 * MapFromEndpointToEndpointDto using the supplied mapping data. Health details are read through
 * null-conditional access, so a worker with no health record yields a null version, a null
 * last-checked time and a null status and precheck passed to their mappers.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.Endpoints;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Versioning.Semver;
using Octopus.Variables;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromWorkerToWorkerDto
{
    public static WorkerDto Map(Worker worker, IEndpointService endpointService)
    {
        // Builds the mapping data from the worker's own endpoint before mapping.
        return Map(worker, EndpointMappingData.CreateFrom(worker.Endpoint, endpointService));
    }

    public static WorkerDto Map(Worker worker, EndpointMappingData endpointMappingData)
    {
        var variables = new VariableCollection();
        worker.ContributeVariables(variables);

        // Only the major, minor and patch parts of the health version are carried over.
        // IsDynamicWorker is true exactly when the runtime type is DynamicWorker. The pool ids go
        // into a HashSet, so repeats collapse: the ids a, b, a give a set of two.
        return new WorkerDto(
            worker.Id.ToMachineId(),
            worker.Name,
            MapFromEndpointToEndpointDto.Map(worker.Endpoint, endpointMappingData),
            worker.IsInProcess,
            worker.IsDisabled,
            worker.Health?.Version is not null ? new SemanticVersion(worker.Health.Version.Major, worker.Health.Version.Minor, worker.Health.Version.Patch) : null,
            MapFromMachineStatusToExecutionsMachineStatus.Map(worker.Health?.Status),
            worker.Health?.LastChecked,
            worker.MachinePolicyId?.ToExecutionsMachinePolicyId(),
            worker is DynamicWorker,
            worker.Slug,
            worker.IsRunningInContainer,
            worker.OperatingSystem,
            worker.Architecture,
            worker.WorkerPoolIds.Select(id => id.ToExecutionsWorkerPoolId()).ToHashSet(),
            MapFromMachinePrecheckToMachinePrecheckDto.Map(worker.Health?.Precheck)
        );
    }
}
