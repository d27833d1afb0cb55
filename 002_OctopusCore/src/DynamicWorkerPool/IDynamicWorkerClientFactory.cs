/*
 * Creates a client for the dynamic workers service.
 */
using Octopus.DynamicWorkers.Client;

namespace Octopus.Core.DynamicWorkerPool;

public interface IDynamicWorkerClientFactory
{
    IDynamicWorkersClient CreateDynamicWorkersClient();
}
