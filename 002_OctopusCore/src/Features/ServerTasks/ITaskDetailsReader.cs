/*
 * Reads the details of one server task into a TaskDetailsResource, using the mapper the caller
 * passes in and activity log options that shape the log.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.ServerTasks;

public interface ITaskDetailsReader
{
    Task<TaskDetailsResource> Read(ServerTask task, Mapping.ICreateTaskResourceFromServerTask taskResourceCreatorFromServerTask, ActivityLogOptions options, CancellationToken cancellationToken);
}
