/*
 * Builds absolute paths for task log files under a root directory resolved once from the
 * configured task log directory. A root correlation id maps to a single "<id>.txt" file directly
 * under that root. It also maps to a folder "<id>", where each server process writes its own
 * "<token>.tl.txt" file named after the running process's unique token. Every returned path goes
 * through the file system's GetFullPath.
 */
using System.IO;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Logging
{
    public class ServerLogService : IServerLogService, Octopus.Core.Model.Logging.IServerLogService
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly IServerInstanceUniqueToken serverInstanceUniqueToken;

        public ServerLogService(IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, IServerInstanceUniqueToken serverInstanceUniqueToken)
        {
            this.fileSystem = fileSystem;
            this.serverInstanceUniqueToken = serverInstanceUniqueToken;
            // The root is resolved only here, so a later change to the configured directory is not
            // seen by this instance.
            this.LogsRoot = fileSystem.GetFullPath(octopusPaths.TaskLogDirectory);
        }

        public string LogsRoot { get; }
        
        public string GetFilePath(RootCorrelationId rootCorrelationId)
        {
            var filePath = Path.Combine(LogsRoot, $"{rootCorrelationId}.txt");
            filePath = fileSystem.GetFullPath(filePath);
            return filePath;
        }
        
        public string GetServerLogPathForThisServerNode(RootCorrelationId rootCorrelationId)
        {
            // For a process token T and root id R, this yields "<LogsRoot>/R/T.tl.txt". Separate
            // processes therefore never share a file inside the task folder.
            var uniqueTokenForRunningProcess = $"{this.serverInstanceUniqueToken.UniqueTokenForRunningProcess}.tl.txt";
            var filePath = Path.Combine(GetServerLogDirectoryForServerTask(rootCorrelationId), uniqueTokenForRunningProcess);
            filePath = fileSystem.GetFullPath(filePath);
            return filePath;
        }

        public string GetServerLogDirectoryForServerTask(RootCorrelationId rootCorrelationId)
        {
            var serverLogFolderForTask = Path.Combine(LogsRoot, $"{rootCorrelationId}");
            serverLogFolderForTask = fileSystem.GetFullPath(serverLogFolderForTask);
            return  serverLogFolderForTask;
        }
    }
}
