/*
 * Picks which reader serves a task's logs and times each read. When the toggle is enabled, reads
 * go to the file-based lookup. Otherwise they go to the multi-node-aware lookup. GetLogs wraps
 * that choice in a timed operation logged at Debug level and returns the chosen lookup's result
 * unchanged.
 */
using System.Collections.Generic;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.FeatureToggles;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging
{
    public class ServerLogLookup : IServerLogLookup
    {
        private readonly ForceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle forceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle;
        private readonly FileBasedServerLogLookup fileBasedServerLogLookup;
        private readonly MultiNodeAwareFileBasedServerLogLookup multiNodeAwareFileBasedServerLogLookup;
        private readonly ILogger logger;

        public ServerLogLookup(FileBasedServerLogLookup fileBasedServerLogLookup,
            MultiNodeAwareFileBasedServerLogLookup multiNodeAwareFileBasedServerLogLookup,
            ForceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle forceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle,
            ILogger logger)
        {
            this.fileBasedServerLogLookup = fileBasedServerLogLookup;
            this.multiNodeAwareFileBasedServerLogLookup = multiNodeAwareFileBasedServerLogLookup;
            this.forceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle = forceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle;
            this.logger = logger;
        }

        public IReadOnlyList<ActivityLogTreeNode> GetLogs(CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
        {
            // The timing is logged at Debug, so it only appears when debug logging is on for this
            // logger.
            using (var operation = logger.BeginTimedOperation($"{nameof(ServerLogLookup)} {nameof(GetLogs)}")
                   .WithLogEventLevel(Serilog.Events.LogEventLevel.Debug))
            {
                var logs = this.GetLogsInternal(correlationId, taskState, options);
                // Complete is reached only when the lookup returns normally. If it throws, the
                // operation is disposed without being completed and the exception propagates to
                // the caller.
                operation.Complete();
                return logs;
            }
        }
        
        private IReadOnlyList<ActivityLogTreeNode> GetLogsInternal(CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
        {
            // The toggle is read on every call rather than at construction, so flipping it changes
            // the reader from the next request onward.
            if (forceTaskLogsToOnlyReadFromTheOldLocationFeatureToggle.IsEnabled)
            {
                return fileBasedServerLogLookup.GetLogs(correlationId, taskState, options);
            }
            return multiNodeAwareFileBasedServerLogLookup.GetLogs(correlationId, taskState, options);
        }
    }
}
