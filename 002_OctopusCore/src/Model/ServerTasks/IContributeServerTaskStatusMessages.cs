/*
 * Streams status messages for a server task asynchronously; the streaming can be cancelled.
 */
using System.Collections.Generic;
using System.Threading;

namespace Octopus.Core.Model.ServerTasks;

public interface IContributeServerTaskStatusMessages
{
    IAsyncEnumerable<ServerTaskStatusMessage> ContributeTaskStatusMessages(ServerTask task, CancellationToken cancellationToken);
}
