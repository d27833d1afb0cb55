/*
 * Maps a root correlation id to log locations: a file path, a path for this server node and a
 * directory for the server task. It also exposes a LogsRoot path.
 */
using Octopus.Core.Model.Logging;

namespace CalvaDor.Orchestration.Logging
{
    public interface IServerLogService
    {
        string GetFilePath(RootCorrelationId rootCorrelationId);
        string GetServerLogPathForThisServerNode(RootCorrelationId rootCorrelationId);
        string GetServerLogDirectoryForServerTask(RootCorrelationId rootCorrelationId);
        string LogsRoot { get; }
    }
}
