/*
 * Flags a server task as having warnings or errors the first time a log entry of category Warning,
 * Error or Fatal passes through this processor. That first entry sets a flag that makes every
 * later call return at once, and starts a database update in the background without awaiting it,
 * so the caller is not held up by the store. The update matches the task by its id when the root
 * correlation id names a server task, and by correlation id otherwise. In both cases it only
 * touches rows that are not already flagged.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging.Processing;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging.Processors
{
    public class ServerTaskEarlyWarningCircuitBreaker : Core.Orchestration.Logging.Processing.ILogEntryProcessor
    {
        readonly RootCorrelationId rootCorrelationId;
        readonly IRawRelationalStore store;
        readonly ILogger logger;
        /// <summary>
        /// Set once and never cleared, so each instance starts at most one update.
        /// </summary>
        bool tripped;

        public ServerTaskEarlyWarningCircuitBreaker(RootCorrelationId rootCorrelationId, IRawRelationalStore store, ILogger logger)
        {
            this.rootCorrelationId = rootCorrelationId;
            this.store = store;
            this.logger = logger;
        }

        public void Process(CorrelationId correlationId, ActivityLogEntry entry)
        {
            if (tripped)
            {
                return;
            }

            if (entry.Category is not (ActivityLogEntryCategory.Warning
                or ActivityLogEntryCategory.Error
                or ActivityLogEntryCategory.Fatal))
            {
                return;
            }

            // Set before the background work starts, so entries that arrive while the update runs,
            // or after it has failed, are ignored as well.
            tripped = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    // The background work takes no cancellation, so it runs to commit or failure
                    // whatever happens to the caller.
                    using var tx = await store.BeginTransactionAsync("ServerTaskEarlyWarningCircuitBreaker", CancellationToken.None);

                    // For server tasks, the root correlation id is in the form "servertasks-{taskId}" or "servertasks-{taskId}_{namespace}"
                    // when the task runs in a child process with a namespace suffix. Strip the suffix to get the actual task id and
                    // ensure that we don't accidentally update the wrong server task.
                    if (rootCorrelationId.Value.StartsWith("servertasks-", StringComparison.OrdinalIgnoreCase))
                    {
                        var taskIndex = rootCorrelationId.Value.IndexOf('_');
                        // For example, "servertasks-42_child" becomes "servertasks-42", while a
                        // value with no underscore is used whole.
                        var taskId = taskIndex >= 0 ? rootCorrelationId.Value[..taskIndex] : rootCorrelationId.Value;
                        await tx.Query<Core.Model.ServerTasks.ServerTask>()
                            .Where(t => t.Id == taskId && !t.HasWarningsOrErrors)
                            .ExecuteUpdateAsync(pc => pc.SetProperty(st => st.HasWarningsOrErrors, true));
                    }
                    else
                    {
                        var correlationIdValue = new CorrelationId(rootCorrelationId.Value);
                        await tx.Query<Core.Model.ServerTasks.ServerTask>()
                            .Where(t => t.CorrelationId == correlationIdValue && !t.HasWarningsOrErrors)
                            .ExecuteUpdateAsync(pc => pc.SetProperty(st => st.HasWarningsOrErrors, true));
                    }
                    await tx.CommitAsync(CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, and because the flag stays set, no retry follows.
                    logger.Error(ex, "Failed to update ServerTask with CorrelationId {CorrelationId} from ServerTaskEarlyWarningCircuitBreaker", correlationId);
                }
            });
        }

        public void Flush()
        {
        }

        public void Dispose()
        {
        }
    }
}
