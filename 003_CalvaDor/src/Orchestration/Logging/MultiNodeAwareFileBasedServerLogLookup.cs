/*
 * Collects the files that hold a server task's log and reads them. The lookup checks two places:
 * the single file path for the correlation id, and a per-task directory from which every file
 * ending in .tl.txt is taken; both can contribute. GetLogs returns one empty tree node when
 * nothing is found, otherwise it hands the path list to IFileBasedServerLog to read. The whole
 * lookup is recorded as a timed operation at Debug level, with elapsed times at each step logged
 * at Verbose.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class MultiNodeAwareFileBasedServerLogLookup : IServerLogLookup
    {
        /// <summary>
        /// Used as the search pattern "*.tl.txt" when listing the task directory.
        /// </summary>
        public const string TaskLogExtension = ".tl.txt";
        readonly IFileBasedServerLog fileBasedServerLog;
        readonly ILogger logger;

        public MultiNodeAwareFileBasedServerLogLookup(IFileBasedServerLog fileBasedServerLog, ILogger logger)
        {
            this.fileBasedServerLog = fileBasedServerLog;
            this.logger = logger;
        }

        public IReadOnlyList<ActivityLogTreeNode> GetLogs(CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
        {
            var taskLogFiles = GetTaskLogFiles(correlationId);
            if (taskLogFiles.Count == 0)
            {
                // An empty root node is returned in place of an empty list, so callers always
                // receive a tree to display.
                var emptyActivityLogNode = new ActivityLogTreeNode(correlationId, options);
                return [emptyActivityLogNode];
            }

            return fileBasedServerLog.ReadLogsFromFileSystem(taskLogFiles, correlationId, taskState, options);
        }

        public List<string> GetTaskLogFiles(CorrelationId correlationId)
        {
            using var operation = logger.BeginTimedOperation("MultiNodeAwareFileBasedServerLogLookup GetTaskLogFiles").WithLogEventLevel(Serilog.Events.LogEventLevel.Debug);

            var filepath = fileBasedServerLog.GetFilePath(correlationId);
            var stopWatch = Stopwatch.StartNew();
            // The single file, if present, comes first in the list, followed by the directory
            // files in enumeration order.
            var allTaskLogFilePaths = new List<string>();
            logger.Verbose("Checking single file location for task log {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
            if (File.Exists(filepath))
            {
                allTaskLogFilePaths.Add(filepath);
                logger.Verbose("Found task log in single file location {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
            }
            else
            {
                logger.Verbose("Could not find task log in single file location {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
            }

            var taskLogDirectoryPath = fileBasedServerLog.GetServerLogDirectoryForServerTask(correlationId);
            logger.Verbose("Checking for task log directory {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
            if (Directory.Exists(taskLogDirectoryPath))
            {
                logger.Verbose("Found task log directory, listing directory {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
                // Lists only the top level of the directory. ToList materialises the result so the
                // count can be logged before it is added.
                var taskLogsInDirectory = Directory.EnumerateFiles(taskLogDirectoryPath, $"*{TaskLogExtension}").ToList();
                logger.Verbose("Found {Count} file paths in task log directory {Elapsed:000}ms.", taskLogsInDirectory.Count, stopWatch.ElapsedMilliseconds);
                allTaskLogFilePaths.AddRange(taskLogsInDirectory);
            }
            else
            {
                logger.Verbose("Could not find task log directory, {Elapsed:000}ms.", stopWatch.ElapsedMilliseconds);
            }

            // Marks the timed operation as successful before returning.
            operation.Complete();
            return allTaskLogFilePaths;
        }
    }
}
