/*
 * Maps server tasks to task resources, one at a time or many at once. CreateMany accepts any
 * sequence and returns an array.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.Features.ServerTasks.Mapping;

public interface ICreateTaskResourceFromServerTask
{
    Task<TaskResource> Create(ServerTask source, CancellationToken cancellationToken);
    Task<TaskResource[]> CreateMany(IEnumerable<ServerTask> sources, CancellationToken cancellationToken);
}
