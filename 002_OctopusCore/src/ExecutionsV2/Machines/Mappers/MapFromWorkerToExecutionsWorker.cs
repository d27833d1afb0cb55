/*
 * Converts a Worker into an ExecutionsWorker by first building a WorkerDto and then mapping that
 * DTO. The domain worker and the message form therefore go through the same conversion.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines.Workers;

namespace Octopus.Core.ExecutionsV2.Machines.Mappers;

public static class MapFromWorkerToExecutionsWorker
{
    [return: NotNullIfNotNull(nameof(worker))]
    public static ExecutionsWorker? Map(Worker? worker, EndpointMappingData? endpointMappingData)
    {
        // If either input is null the method returns null without mapping anything.
        if (worker is null || endpointMappingData is null)
            return null;

        var workerGettingDto = MapFromWorkerToWorkerDto.Map(worker, endpointMappingData);

        return MapFromWorkerDtoToExecutionsWorker.Map(workerGettingDto);
    }

    [return: NotNullIfNotNull(nameof(worker))]
    public static ExecutionsWorker? Map(Worker? worker, IEndpointService endpointService)
    {
        // Builds the endpoint mapping data from the worker's own endpoint, then defers to the
        // overload above.
        return worker is not null ? Map(worker, EndpointMappingData.CreateFrom(worker.Endpoint, endpointService)) : null;
    }
}
