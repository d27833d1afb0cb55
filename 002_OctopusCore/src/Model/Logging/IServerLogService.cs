namespace Octopus.Core.Model.Logging
{
    public interface IServerLogService
    {
        /// <summary>
        /// Base directory used for log files e.g. /log
        /// </summary>
        string LogsRoot { get; }

        /// <summary>
        /// Returns the path of the activity log file for a given ServerTask e.g. /log/0/0/1/1234/deployment-deployments-5.log
        /// </summary>
        string GetFilePath(RootCorrelationId rootCorrelationId);

        /// <summary>
        /// Returns the path of the activity log file, taking into account whether the task was executed on this server node, or whether it was deferred
        /// and executed on a different server node e.g. /log/10/7/9/269/deployment-deployments-5.log or /log/def/t1234/5/4/deployment-deployments-5.log
        /// </summary>
        string GetServerLogPathForThisServerNode(RootCorrelationId rootCorrelationId);

        /// <summary>
        /// Returns the path of the directory containing the log file for a given ServerTask e.g. /log/0/0/1/1234/
        /// </summary>
        string GetServerLogDirectoryForServerTask(RootCorrelationId rootCorrelationId);
    }
}
