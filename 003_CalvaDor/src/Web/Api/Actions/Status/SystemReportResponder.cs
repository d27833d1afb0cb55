/*
 * Builds a downloadable diagnostics archive for server administrators. Execute passes CreateZip to
 * Response.AsBytes as the source of the body. CreateZip writes a System.IO.Packaging package into
 * a temporary file, one part per section: recent in-memory log entries, system info, current store
 * transactions, server task summaries and logs, recent log files, schema versions and cluster
 * nodes. The finished file is copied into a memory stream that is returned, and the temporary file
 * is deleted whatever the outcome. Most sections catch and log their own exceptions, so a failing
 * source leaves its part missing or partial while the rest of the archive is still produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using Nancy;
using Nevermore;
using Newtonsoft.Json;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Extensibility.Diagnostics;
using CalvaDor.Properties;
using CalvaDor.Web.Api.Resources.Mapping;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.Status
{
    public class SystemReportResponder : CustomActionResponder<SystemReportResponder>
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly Core.RelationalStorage.IOctopusRelationalStore store;
        private readonly ITaskDetailsReader detailsReader;
        private readonly ILoggingConfiguration loggingConfiguration;

        /// <summary>
        /// Used by the catch blocks of the individual sections, so their failures are logged
        /// instead of ending the download.
        /// </summary>
        readonly ILogWithContext log = Shared.Diagnostics.Log.System();

        /// <summary>
        /// One indented serializer is reused for every JSON part in the archive.
        /// </summary>
        readonly JsonSerializer jsonSerializer = new JsonSerializer {Formatting = Formatting.Indented};

        public SystemReportResponder(
            IOctopusFileSystem fileSystem,
            Core.RelationalStorage.IOctopusRelationalStore store,
            ITaskDetailsReader detailsReader,
            ILoggingConfiguration loggingConfiguration)
        {
            this.fileSystem = fileSystem;
            this.store = store;
            this.detailsReader = detailsReader;
            this.loggingConfiguration = loggingConfiguration;
        }

        protected override Permission ActionLevelPermission => Permission.ServerAdministration;

        protected override Response Execute()
        {
            // The suggested file name carries DateTime.Now.Ticks, so successive downloads get
            // distinct names.
            var response = Response.AsBytes(CreateZip, "application/octet-stream")
                .RequestFileToBeSavedAs("BraleLor-" + DateTime.Now.Ticks + ".zip");

            return response;
        }

        Stream CreateZip()
        {
            // path is set through CreateTemporaryFile's out parameter. It stays null if that call
            // throws, and the finally block then has nothing to delete.
            string path = null;
            try
            {
                using (var stream = fileSystem.CreateTemporaryFile(Guid.NewGuid() + ".zip", out path))
                {
                    MemoryStream zip;
                    // Disposing the package flushes its parts into stream, so the copy below must
                    // come after this using block closes.
                    using (var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
                    {
                        // IncludeRecentLogs and IncludeSystemInfo have no catch of their own, so
                        // an exception from either ends the whole download; the later sections
                        // swallow theirs.
                        IncludeRecentLogs(package);
                        IncludeSystemInfo(package);
                        IncludeTransactions(package);
                        IncludeTasks(package);
                        IncludeSystemLogs(package);
                        IncludeSchemaVersions(package);
                        IncludeServerNodes(package);
                    }

                    // The temporary file is rewound and copied into memory so the returned stream
                    // stays readable after the file stream is disposed and the file deleted.
                    stream.Seek(0, SeekOrigin.Begin);
                    // The capacity is preset to the file length so the copy does not have to
                    // regrow the buffer.
                    zip = new MemoryStream(Math.Max((int)stream.Length, 0));
                    stream.CopyTo(zip);
                    // The stream is rewound so the response reads from the first byte.
                    zip.Seek(0, SeekOrigin.Begin);
                    return zip;
                }
            }
            finally
            {
                if (path != null)
                    fileSystem.DeleteFile(path, DeletionOptions.TryThreeTimesIgnoreFailure);
            }
        }

        void IncludeSystemInfo(Package package)
        {
            var process = Process.GetCurrentProcess();
            // Much the same figures as SystemInfoResponder, plus the store's maximum pool size,
            // keyed by dotted names.
            var info = new Dictionary<string, object>
            {
                {"Octopus.Version", OctopusApplication.Version.ToString()},
                {"System.OSVersion", Environment.OSVersion.VersionString},
                {"System.ClrVersion", Environment.Version.ToString()},
                {"Process.WorkingSetBytes", Environment.WorkingSet},
                {"Process.ThreadCount", process.Threads.Count},
                {"Process.Uptime", TimeSpan.FromSeconds((int)(DateTime.Now - process.StartTime).TotalSeconds)},
                {"Store.MaxPoolSize", store.MaxPoolSize}
            };

            // Disposing the writer flushes the JSON and closes the part's stream.
            using (var text = CreateTextPart(package, "/system-info.json", "application/json"))
            {
                jsonSerializer.Serialize(text, info);
            }
        }

        /// <summary>
        /// Writes the entries buffered in RecentInMemoryTarget, oldest first; an empty buffer
        /// produces one explanatory line instead.
        /// </summary>
        static void IncludeRecentLogs(Package package)
        {
            using (var logs = CreateTextPart(package, "/recent-logs.txt", "text/plain"))
            {
                if (RecentInMemoryTarget.RecentEntries.Count == 0)
                {
                    logs.WriteLine("(No error- or warning-level events have been collected in this session.)");
                    return;
                }

                foreach (var entry in RecentInMemoryTarget.RecentEntries.OrderBy(e => e.OccurredAt))
                {
                    logs.WriteLine(
                        "{0} [{1}] {2}{3}",
                        entry.OccurredAt,
                        entry.Category,
                        entry.MessageText,
                        !string.IsNullOrWhiteSpace(entry.Detail) ? Environment.NewLine + entry.Detail : "");
                }
            }
        }

        /// <summary>
        /// Creates a part at filePath with the given content type and wraps its stream in a writer.
        /// Each path can be created only once per package, and the caller must dispose the writer
        /// so the text reaches the part.
        /// </summary>
        static TextWriter CreateTextPart(Package package, string filePath, string mimeType)
        {
            return new StreamWriter(package.CreatePart(new Uri(filePath, UriKind.Relative), mimeType).GetStream());
        }

        void IncludeTransactions(Package package)
        {
            try
            {
                // The transaction dump is built fully in memory before the part is created, so a
                // store failure leaves no empty transactions.txt behind.
                var builder = new StringBuilder();
                store.WriteCurrentTransactions(builder);
                using (var text = CreateTextPart(package, "/transactions.txt", "text/plain"))
                {
                    text.Write(builder.ToString());
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        void IncludeTasks(Package package)
        {
            try
            {
                // The tasks are fetched once and shared by the summary and the per-task logs.
                var serverTasks = GetInterestingServerTasks();

                IncludeTaskSummary(package, serverTasks);

                IncludeTaskLogs(package, serverTasks);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        void IncludeTaskSummary(Package package, ServerTask[] tasks)
        {
            using (var tasksText = CreateTextPart(package, "/tasks.txt", "text/plain"))
            {
                // Negative alignments pad each value on the right to a fixed width. The header
                // uses the same format string so rows line up under it, and values longer than a
                // width are not cut.
                tasksText.WriteLine(string.Format("{0,-19} {1,-10} {2,-31} {3,-31} {4,-31} {5,-5} {6,-5}  {7,-60} {8,-50}",
                    "Id",
                    "State",
                    "QueueTime",
                    "StartTime",
                    "CompletedTime",
                    "Inter",
                    "WrnEr",
                    "Description",
                    "ConcurrencyTag"));
                foreach (var task in tasks)
                {
                    
                    tasksText.WriteLine(string.Format("{0,-19} {1,-10} {2,-31} {3,-31} {4,-31} {5,-5} {6,-5}  {7,-60} {8,-50}",
                        task.Id,
                        task.State,
                        task.QueueTime,
                        task.StartTime,
                        task.CompletedTime,
                        task.HasPendingInterruptions,
                        task.HasWarningsOrErrors,
                        task.Description,
                        task.ConcurrencyTag));
                }
            }

            using (var tasksJson = CreateTextPart(package, "/tasks.json", "application/json"))
            {
                // The same task array is also written in full as JSON.
                jsonSerializer.Serialize(tasksJson, tasks);
            }
        }

        void IncludeTaskLogs(Package package, ServerTask[] tasks)
        {
            // Keeps integrity-check tasks completed in the last day, every running task, and tasks
            // that completed unsuccessfully in the last hour. Because && binds tighter than ||,
            // the one-hour limit applies only to the unsuccessful case.
            var include = tasks.Where(
                t =>
                    (t.Name == "SystemIntegrityCheck" && t.CompletedTime >= DateTimeOffset.Now.AddDays(-1)) ||
                    TaskStates.Running.Contains(t.State) ||
                    TaskStates.CompletedUnsuccessfully.Contains(t.State) && t.CompletedTime >= DateTimeOffset.Now.AddHours(-1)).ToList();

            foreach (var task in include)
            {
                try
                {
                    // No cap is placed on entries per node, and details and verbose entries are
                    // included, so a task's whole log is read.
                    var logs = detailsReader.Read(
                        task, ResourceMapper, new ActivityLogOptions
                        {
                            IncludeDetails = true,
                            IncludeVerbose = true,
                            MaxEntriesPerNode = int.MaxValue
                        });
                    // The part name is the task ID plus the description with spaces turned into
                    // underscores and URI-escaped; a description "Apply retention" becomes
                    // "-Apply_retention.txt" after the ID.
                    using (var taskText = CreateTextPart(package, "/ServerTaskLogs/" + task.Id + "-" + Uri.EscapeUriString(task.Description.Replace(" ", "_")) + ".txt", "text/plain"))
                    {
                        taskText.Write(TaskRawRenderer.Render(task, logs.ActivityLogs));
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one task is logged and the loop carries on with the next task.
                    log.Error(ex);
                }
            }
        }

        ServerTask[] GetInterestingServerTasks()
        {
            // ReadUncommitted lets this read see rows from transactions that are not yet committed
            // without waiting on their locks.
            using (var tx = store.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted, RetriableOperation.None, "SystemReportResponder.IncludeTasks"))
            {
                // The query spans all space partitions, not just the current space.
                var queryExecutor = tx.ForSpaceContext(Core.Spaces.SpacePartitionsDefinition.AllPartitions());

                // Completed tasks are limited to those finished in the last two days; incomplete
                // tasks are taken whatever their age. The combined list is ordered by queue time.
                var completedTasks = queryExecutor.Query<ServerTask>().Where("State", ArraySqlOperand.In, TaskStates.Completed)
                    .Where("CompletedTime", UnarySqlOperand.GreaterThan, DateTimeOffset.Now.AddDays(-2)).ToList();
                var incompleteTasks = queryExecutor.Query<ServerTask>().Where("State", ArraySqlOperand.In, TaskStates.Incomplete).ToList();
                var tasks = completedTasks.Concat(incompleteTasks).OrderBy(t => t.QueueTime).ToArray();
                return tasks;
            }
        }

        void IncludeSystemLogs(Package package)
        {
            try
            {
                // The cutoff is three days back in UTC, compared against each file's UTC
                // last-write time.
                var from = DateTime.UtcNow.AddDays(-3);
                var dirInfo = new DirectoryInfo(loggingConfiguration.LogsDirectory);
                foreach (var file in dirInfo.GetFiles().Where(f => f.LastWriteTimeUtc >= from))
                {
                    // Each log file is copied byte for byte into a part named after the file under
                    // /SystemLogs/.
                    using (var target = package.CreatePart(new Uri("/SystemLogs/" + file.Name, UriKind.Relative), "text/plain").GetStream())
                    using (var source = file.OpenRead())
                    {
                        source.CopyTo(target);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        void IncludeServerNodes(Package package)
        {
            try
            {
                IList<CalvaDorNode> serverNodes;
                // The nodes are loaded and the transaction closed before the part is written, so
                // the store is not held open during serialization.
                using (var tx = store.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted, RetriableOperation.None, "SystemReportResponder.IncludeServerNodes"))
                {
                    serverNodes = tx.Query<CalvaDorNode>().ToList();
                }
         
                using (var nodesJson = CreateTextPart(package, "/nodes.json", "application/json"))
                {
                    jsonSerializer.Serialize(nodesJson, serverNodes);
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }

        void IncludeSchemaVersions(Package package)
        {
            try
            {
                // The part is created before the query runs, so if the query fails
                // SchemaVersions.txt can end up empty or partial.
                using (var writer = CreateTextPart(package, "/SchemaVersions.txt", "text/plain"))
                {
                    using (var tx = store.BeginTransaction(System.Data.IsolationLevel.ReadUncommitted, RetriableOperation.None, "SystemReportResponder.IncludeServerNodes"))
                    {
                        tx.ExecuteReader("SELECT Id, ScriptName, Applied FROM SchemaVersions",
                            r =>
                            {
                                while (r.Read())
                                {
                                    // Columns are written as Id, Applied, then ScriptName, with Id
                                    // padded to 4 and Applied to 31 characters.
                                    writer.WriteLine(
                                        string.Format("{0,-4} {1,-31} {2}",
                                            r[0],
                                            r[2],
                                            r[1]
                                        )
                                    );
                                }
                            }
                        );
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
        }
    }
}
