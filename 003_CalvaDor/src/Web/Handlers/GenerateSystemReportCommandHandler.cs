/*
 * Builds a diagnostic zip archive for the system report, stores it as a new blob and returns the
 * blob id. Handle first checks that the caller may view a SystemReport, then creates the blob
 * stream, and WriteZip adds report sections to the archive in a fixed order. Each section writes
 * one or more zip entries. Most sections catch their own exceptions and log them through
 * LogFailureToRetrieve, so the rest of the report is still written; IncludeRecentLogs,
 * IncludeSystemInfo, IncludeFeatureToggles and IncludeFeatureUsageTelemetry have no such guard, so
 * an exception there propagates out of Handle. Every database read opens its own transaction
 * through BeginUnsafeTransaction.
 */
using System.Data;
using System.Text;
using Autofac.Features.Indexed;
using Microsoft.AspNetCore.Http.HttpResults;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Diagnostics;
using Octopus.Core.Features.ServerStatus;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.Telemetry.FeatureUsage;
using Octopus.Core.Infrastructure.FeatureToggles;
using Octopus.Core.Infrastructure.Mediator.Blobs;
using Octopus.Core.Infrastructure.MessageBus;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Properties;
using Octopus.Core.RelationalStorage;
using Octopus.Logging;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Infrastructure.Logging;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using Octopus.Core.Features.ScheduledJobs;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Handlers;

public class GenerateSystemReportCommandHandler : IHandleCommand<GenerateSystemReportCommand, GenerateSystemReportResponse>
{
    /// <summary>
    /// Folder inside the archive that holds both the per-task logs and the scheduled system task
    /// logs.
    /// </summary>
    const string ServerTaskLogsDirectory = "ServerTaskLogs";
    readonly IOctopusRelationalStore store;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ITaskDetailsReader taskDetailsReader;
    readonly ILoggingConfiguration loggingConfiguration;
    readonly ILogger logger;
    readonly IClock clock;
    readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
    readonly IBlobRepository blobRepository;
    readonly ICreateServerStatusServerTaskFromServerTask createNewServerStatusServerTaskFromServerTask;
    readonly ISystemTaskLogsRetriever systemTaskLogsRetriever;
    readonly DbContextTracker dbContextTracker;
    readonly IConfiguredFeatureToggleProvider configuredFeatureToggleProvider;
    /// <summary>
    /// Value is first read in IncludeFeatureUsageTelemetry, so the paths are resolved only when
    /// that section runs.
    /// </summary>
    readonly Lazy<IOctopusPaths> octopusPaths;
    readonly IOctopusFileSystem fileSystem;
    /// <summary>
    /// One serializer is shared by every JSON entry, so they all come out indented.
    /// </summary>
    readonly JsonSerializer jsonSerializer = new() { Formatting = Formatting.Indented };

    public GenerateSystemReportCommandHandler(
        IOctopusRelationalStore store,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ITaskDetailsReader taskDetailsReader,
        ILoggingConfiguration loggingConfiguration,
        ILogger logger,
        IClock clock,
        ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
        IBlobRepository blobRepository,
        ICreateServerStatusServerTaskFromServerTask createNewServerStatusServerTaskFromServerTask,
        DbContextTracker dbContextTracker,
        IConfiguredFeatureToggleProvider configuredFeatureToggleProvider,
        ISystemTaskLogsRetriever systemTaskLogsRetriever,
        Lazy<IOctopusPaths> octopusPaths,
        IOctopusFileSystem fileSystem)
    {
        this.store = store;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.taskDetailsReader = taskDetailsReader;
        this.loggingConfiguration = loggingConfiguration;
        this.logger = logger;
        this.clock = clock;
        this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
        this.blobRepository = blobRepository;
        this.createNewServerStatusServerTaskFromServerTask = createNewServerStatusServerTaskFromServerTask;
        this.systemTaskLogsRetriever = systemTaskLogsRetriever;
        this.dbContextTracker = dbContextTracker;
        this.configuredFeatureToggleProvider = configuredFeatureToggleProvider;
        this.octopusPaths = octopusPaths;
        this.fileSystem = fileSystem;
    }

    /// <summary>
    /// The permission check runs before the blob is created, so if it throws, no blob is made. The
    /// caller gets only the id and must read the archive back from the blob repository.
    /// </summary>
    public async Task<GenerateSystemReportResponse> Handle(GenerateSystemReportCommand command, CancellationToken cancellationToken)
    {
        await AssertUserHasNecessaryPermissions(cancellationToken);
        var (outputStream, id) = await blobRepository.Create(cancellationToken);
        // This disposes the blob stream when Handle returns, which is after WriteZip has disposed
        // the archive and written the zip's central directory; reversing that order would leave an
        // unreadable zip.
        await using var _ = outputStream;
        await WriteZip(outputStream, cancellationToken);
        return new GenerateSystemReportResponse(id);
    }

    async Task WriteZip(Stream outputStream, CancellationToken cancellationToken)
    {
        // The order of the calls below is the order of the entries in the zip. Each section
        // disposes its writer before the next one starts, which finishes that entry.
        using var archive = new System.IO.Compression.ZipArchive(outputStream, System.IO.Compression.ZipArchiveMode.Create);
        await IncludeRecentLogs(archive, cancellationToken);
        await IncludeSystemInfo(archive, cancellationToken);
        await IncludeTransactions(archive, cancellationToken);
        await IncludeTasks(archive, cancellationToken);
        await IncludeSystemLogs(archive, cancellationToken);
        await IncludeScheduledSystemTaskLogs(archive, cancellationToken);
        await IncludeInstallationHistory(archive, cancellationToken);
        await IncludeSchemaVersions(archive, cancellationToken);
        await IncludeServerNodes(archive, cancellationToken);
        await IncludeMessageBusSnapshot(archive, cancellationToken);
        await IncludeFeatureToggles(archive, cancellationToken);
        await IncludeFeatureUsageTelemetry(archive, cancellationToken);
        await IncludeExpensiveQueriesByCpu(archive, cancellationToken);
    }

    /// <summary>
    /// Has no try/catch, so a failure while reading the in-memory sink aborts the whole report.
    /// </summary>
    static async Task IncludeRecentLogs(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        await using var writer = CreateTextPart(archive, "recent-logs.txt");

        // When the sink holds nothing, the entry gets a single placeholder line, so
        // recent-logs.txt is never empty.
        if (RecentInMemorySink.Instance.IsEmpty)
        {
            await writer.WriteLineAsync("(no error- or warning-level events have been collected in this session.)".AsMemory(),
                                        cancellationToken);
            return;
        }

        // Entries are written oldest first. For example, an entry with Detail "stack" becomes the
        // line "time [category] message" followed by "stack" on the next line, while an empty
        // Detail adds nothing.
        foreach (var entry in RecentInMemorySink.Instance.GetRecentActivityLogs().OrderBy(e => e.OccurredAt))
        {
            var detailsSuffix = string.IsNullOrEmpty(entry.Detail) ? string.Empty : Environment.NewLine + entry.Detail;
            await writer.WriteLineAsync(
                $"{entry.OccurredAt} [{entry.Category}] {entry.MessageText}{detailsSuffix}".AsMemory(),
                cancellationToken);
        }
    }

    /// <summary>
    /// Gathers process and runtime facts into a dictionary and writes them as system-info.json.
    /// </summary>
    async Task IncludeSystemInfo(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        // Uptime subtracts the process start time from the clock's local time, because
        // Process.StartTime is local. For example, a start at 10:00:00 and a current time of
        // 10:05:00 give 300 seconds.
        var data = new Dictionary<string, object>
        {
            { "Octopus.Version", OctopusApplication.VersionString },
            { "System.OSVersion", System.Runtime.InteropServices.RuntimeInformation.OSDescription },
            { "System.ClrVersion", Environment.Version.ToString() },
            { "Process.WorkingSetBytes", Environment.WorkingSet },
            { "Process.ThreadCount", currentProcess.Threads.Count },
            { "Process.Uptime", (clock.GetLocalTime().DateTime - currentProcess.StartTime).TotalSeconds },
            { "Store.MaxPoolSize", store.MaxPoolSize }
        };

        await using var writer = CreateTextPart(archive, "system-info.json");
        jsonSerializer.Serialize(writer, data);
    }

    async Task IncludeTransactions(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        try
        {
            // The text is built in memory first, so if WriteCurrentTransactions throws, no
            // transactions.txt entry is created.
            var sb = new StringBuilder();
            dbContextTracker.WriteCurrentTransactions(sb);
            await using var writer = CreateTextPart(archive, "transactions.txt");
            await writer.WriteAsync(sb, cancellationToken);
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("current SQL transactions", e);
        }
    }

    /// <summary>
    /// Fetches the tasks once, then writes the summary, the JSON list and the logs from them. A
    /// failure anywhere in here skips the outputs that have not been written yet. IncludeTaskLogs
    /// also guards each task separately.
    /// </summary>
    internal async Task IncludeTasks(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        try
        {
            //Note we don't include all the tasks attached to the deployment/runbookrun.
            //This is because it causes excessively large output files, and this could potentially blow up
            //for any number of reasons. So we stick with just the root tasks for now, and if anyone needs
            //further info, then they should refer to the database or the UI.
            var tasks = await GetInterestingServerTasks(cancellationToken);
            // The list is materialised so that the summary and the JSON list enumerate the same
            // converted tasks.
            var serverStatusServerTasks = await createNewServerStatusServerTaskFromServerTask.CreateMany(tasks, cancellationToken).ToListAsync(cancellationToken);

            await IncludeTaskSummary(archive, serverStatusServerTasks, cancellationToken);
            await IncludeTaskList(archive, serverStatusServerTasks, cancellationToken);
            await IncludeTaskLogs(archive, tasks, cancellationToken);
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("tasks", e);
        }
    }

    /// <summary>
    /// Selects queued, executing and timed-out tasks of any age, SystemIntegrityCheck tasks
    /// completed in the last day, and failed, canceled or timed-out tasks completed in the last
    /// hour. For example, a task that failed two hours ago is left out.
    /// </summary>
    async Task<IReadOnlyCollection<ServerTask>> GetInterestingServerTasks(CancellationToken cancellationToken)
    {
        using var transaction = await BeginUnsafeTransaction(cancellationToken);
        var queryExecutor = transaction.AsSystemRunner();

        var tasks = await queryExecutor.Query<ServerTask>()
                                       .Where(t => t.State == ServerTaskState.Queued
                                                   || t.State == ServerTaskState.Executing
                                                   || t.State == ServerTaskState.TimedOut
                                                   // Completed just isn't that interesting, but we do want to include a little
                                                   // bit of it
                                                   || (t.Name == "SystemIntegrityCheck" && t.CompletedTime >= clock.GetUtcTime().AddDays(-1))
                                                   || ((t.State == ServerTaskState.Failed || t.State == ServerTaskState.Canceled || t.State == ServerTaskState.TimedOut)
                                                       && t.CompletedTime >= clock.GetUtcTime().AddHours(-1)))
                                       .ToListAsync(cancellationToken);

        // The sort runs in memory after the query, so the newest-queued task comes first.
        return tasks.OrderByDescending(t => t.QueueTime).ToList();
    }

    /// <summary>
    /// Writes a fixed-width table. Inter and WrnEr head the two 5-wide boolean columns for pending
    /// interruptions and warnings/errors. Values longer than their width are not cut off, so a long
    /// description shifts the columns after it.
    /// </summary>
    static async Task IncludeTaskSummary(System.IO.Compression.ZipArchive archive, IEnumerable<ServerStatusServerTask> tasks, CancellationToken cancellationToken)
    {
        await using var writer = CreateTextPart(archive, "tasks.txt");
        await writer.WriteLineAsync($"{"Id",-19} {"State",-10} {"QueueTime",-31} {"StartTime",-31} {"CompletedTime",-31} Inter WrnEr  {"Description",-60} {"ConcurrencyTag",-50}".AsMemory(),
                                    cancellationToken);

        foreach (var task in tasks)
        {
            // The Id is right-aligned in 19 characters, while the other columns are left-aligned.
            var line = $"{task.Id,19} {task.State,-10} {task.QueueTime,-31} {task.StartTime,-31} {task.CompletedTime,-31} {task.HasPendingInterruptions,-5} {task.HasWarningsOrErrors,-5} {task.Description,-60} {task.ConcurrencyTag,-50}";
            await writer.WriteLineAsync(line.AsMemory(), cancellationToken);
        }
    }

    /// <summary>
    /// Serialises the converted tasks as tasks.json using the shared indented serializer.
    /// </summary>
    async Task IncludeTaskList(System.IO.Compression.ZipArchive archive, System.Collections.IEnumerable tasks, CancellationToken cancellationToken)
    {
        await using var writer = CreateTextPart(archive, "tasks.json");
        jsonSerializer.Serialize(writer, tasks);
    }

    /// <summary>
    /// Applies a second filter to the fetched tasks, using the Running and CompletedUnsuccessfully
    /// state sets, to pick which tasks get a full log file.
    /// </summary>
    async Task IncludeTaskLogs(System.IO.Compression.ZipArchive archive, IEnumerable<ServerTask> tasks, CancellationToken cancellationToken)
    {
        // The time is captured once, so every task is compared against the same instant.
        var now = clock.GetUtcTime();
        var tasksToInclude = tasks
            .Where(t => (t.Name == "SystemIntegrityCheck" && t.CompletedTime >= now.AddDays(-1))
                        || ServerTaskStates.Running.Contains(t.State)
                        || (ServerTaskStates.CompletedUnsuccessfully.Contains(t.State) && t.CompletedTime >= now.AddHours(-1)));

        // Each task has its own try/catch, so a log that fails to read skips only that task.
        foreach (var task in tasksToInclude)
            try
            {
                // The options ask for details and verbose entries, and int.MaxValue removes any
                // cap on the entries per node.
                var taskDetailResource = await taskDetailsReader.Read(
                    task,
                    taskResourceFromServerTaskCreator,
                    new ActivityLogOptions{IncludeDetails = true, IncludeVerbose = true, MaxEntriesPerNode = int.MaxValue},
                    cancellationToken);

                // The entry is created only after the read succeeds. Spaces become underscores and
                // the rest is URI-escaped, so a "/" turns into %2F and cannot create a subfolder.
                // For example, Id ServerTasks-1 with description "Deploy web app" gives
                // ServerTaskLogs/ServerTasks-1-Deploy_web_app.txt.
                await using var writer = CreateTextPart(archive, $"{ServerTaskLogsDirectory}/{task.Id}-{Uri.EscapeDataString(task.Description.Replace(" ", "_"))}.txt");
                var render = new TaskRawRenderer(clock).Render(task: task, activityLogs: taskDetailResource.ActivityLogs);
                await writer.WriteAsync(render.AsMemory(), cancellationToken);
            }
            catch (Exception e)
            {
                LogFailureToRetrieve($"task logs for {task.Id} ({task.Name})", e);
            }
    }

    /// <summary>
    /// Copies log files byte for byte into SystemLogs/. Only files in the top level of the logs
    /// directory that were written in the last three days are included.
    /// </summary>
    async Task IncludeSystemLogs(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        try
        {
            var dir = new DirectoryInfo(loggingConfiguration.LogsDirectory);
            // The clock is read again for each file because the lambda runs while the files are
            // enumerated.
            var files = dir.GetFiles()
                           .Where(f => f.LastWriteTimeUtc >= clock.GetUtcTime().AddDays(-3));

            // If one file fails, the files copied before it stay in the archive and the files
            // after it are skipped.
            foreach (var file in files)
            {
                await using var output = await package.CreateEntry("SystemLogs/" + file.Name).OpenAsync(cancellationToken);
                await using var input = file.OpenRead();
                await input.CopyToAsync(output, cancellationToken);
            }
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("system logs", e);
        }
    }

    async Task IncludeScheduledSystemTaskLogs(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        // Each name below gets one text file under the task log folder, filled with every log the
        // retriever returns for it.
        string[] scheduledSystemTasks =
        [
            "processautodeployments",
            "processrecurringscheduleddeployments",
            "processsubscriptions",
            "queueprocessexternalfeedtriggerstaskjob"
        ];
        try
        {
            // A single try surrounds the loop, so a failure for one name skips the names that come
            // after it.
            foreach (var scheduledSystemTask in scheduledSystemTasks)
            {
                var tasks = systemTaskLogsRetriever.GetAllTaskLogs(scheduledSystemTask);
                await using var writer = CreateTextPart(package, $"{ServerTaskLogsDirectory}/{scheduledSystemTask}.txt");
                foreach (var task in tasks)
                {
                    //Writes all logs to the writer
                    await writer.WriteLineAsync(ActivityLogTextFormatter.Render(task));
                }
            }
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("scheduled task logs", e);
        }
    }

    async Task IncludeInstallationHistory(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        try
        {
            // The entry is created before the query runs, so a failed query leaves an empty
            // installation-history.txt in the archive.
            await using var writer = CreateTextPart(package, "installation-history.txt");

            using var transaction = await BeginUnsafeTransaction(cancellationToken);
            await using var reader = await transaction.DbContext.Database.ExecuteReaderAsync("SELECT [Node], [Version], [Installed] FROM [CalvaDorInstallationHistory] ORDER BY [Installed] ASC",
                                                                                              cancellationToken);
            // Rows come in ascending install order. Node is padded to 30 characters, Version to
            // 15, and Installed uses the sortable "s" format, yyyy-MM-ddTHH:mm:ss.
            while (await reader.ReadAsync(cancellationToken))
                await writer.WriteLineAsync($"{reader["Node"],-30} {reader["Version"],-15} {reader["Installed"]:s}".AsMemory(), cancellationToken);
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("installation history", e);
        }
    }

    async Task IncludeSchemaVersions(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        try
        {
            await using var writer = CreateTextPart(package, "SchemaVersions.txt");
            using var transaction = await BeginUnsafeTransaction(cancellationToken);
            // The query has no ORDER BY, so the row order is whatever the database returns.
            await using var reader = await transaction.DbContext.Database.ExecuteReaderAsync("SELECT [Id], [ScriptName], [Applied] FROM [SchemaVersions]", cancellationToken);

            while (await reader.ReadAsync(cancellationToken))
                await writer.WriteLineAsync($"{reader["Id"],-4} {reader["Applied"],-31} {reader["ScriptName"]}".AsMemory(), cancellationToken);
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("schema versions", e);
        }
    }

    async Task IncludeServerNodes(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        try
        {
            using var transaction = await BeginUnsafeTransaction(cancellationToken);
            // The nodes are read before the entry is created, so a failed query leaves no
            // nodes.json.
            var nodes = await transaction.Query<CalvaDorNode>().ToListAsync(cancellationToken);
            await using var writer = CreateTextPart(package, "nodes.json");
            jsonSerializer.Serialize(writer, nodes);
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("server nodes", e);
        }
    }

    async Task IncludeMessageBusSnapshot(System.IO.Compression.ZipArchive package, CancellationToken cancellationToken)
    {
        try
        {
            // Cursors and events are read in the same transaction and written as one JSON object
            // with "cursors" and "events" properties.
            await using var writer = CreateTextPart(package, "message-bus-snapshot.json");

            using var transaction = await BeginUnsafeTransaction(cancellationToken);
            var cursors = await transaction.Query<MessageBusCursor>().ToListAsync(cancellationToken);
            var events = await transaction.Query<MessageBusEvent>().ToListAsync(cancellationToken);
            jsonSerializer.Serialize(writer, new { cursors, events });
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("message bus snapshot", e);
        }
    }

    async Task IncludeFeatureToggles(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        // Has no try/catch, so a failure in the toggle provider aborts the report.
        var featureToggles = await configuredFeatureToggleProvider.Get(cancellationToken);
        await using var writer = CreateTextPart(archive, "feature-toggles.json");
        jsonSerializer.Serialize(writer, featureToggles);
    }

    async Task IncludeFeatureUsageTelemetry(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        // We want to show the last days worth of usage
        var daysToInclude = 1;
        // The file is read through the abstract file system, and its path comes from the telemetry
        // directory.
        var filepath = Path.Combine(octopusPaths.Value.TelemetryDirectory, FeatureUsageTelemetryService.Filename);
        // The telemetry may have not been collected yet, so check the file exists first
        if (!fileSystem.FileExists(filepath))
            return;

        var fileContent = fileSystem.ReadAllText(filepath);
        // The file is expected to hold a JSON object. Its cache-time entry decides whether the
        // whole object is included.
        var features = JsonConvert.DeserializeObject<Dictionary<string, object>>(fileContent);
        var cacheTimeKey = FeatureUsageTelemetryService.TelemetryCacheTimeKey;
        // The entry is written only when the cache time is present and parses. For example, a
        // cache time 20 hours old is included, and one 30 hours old is skipped.
        if (features != null && features.ContainsKey(cacheTimeKey) && features[cacheTimeKey] != null && DateTime.TryParse(features[cacheTimeKey]?.ToString(), out var cachedTime))
            if (cachedTime > clock.GetUtcTime().AddDays(-daysToInclude))
            {
                await using var writer = CreateTextPart(archive, "feature-usage-telemetry.json");
                jsonSerializer.Serialize(writer, features);
            }
    }

    /// <summary>
    /// Reads SQL Server Query Store for the queries with the highest CPU, this provides a good proxy of which queries are expensive.
    /// </summary>
    async Task IncludeExpensiveQueriesByCpu(System.IO.Compression.ZipArchive archive, CancellationToken cancellationToken)
    {
        try
        {
            // The entry is created before the query, so if Query Store cannot be read, the catch
            // logs the error and leaves an empty CSV in the archive.
            await using var writer = CreateTextPart(archive, "expensive-queries-by-cpu.csv");
            using var transaction = await BeginUnsafeTransaction(cancellationToken);
            // Query Store is SQL Server's built-in query performance history feature.
            await using var reader = await transaction.DbContext.Database.ExecuteReaderAsync(@"
SELECT TOP 50
    qs.query_id,
    qt.query_sql_text,
    qsp.plan_id,
    SUM(qrs.count_executions) AS execution_count,
    -- SQL Server reports CPU time and duration in microseconds, so we convert to milliseconds
    SUM(qrs.avg_cpu_time * qrs.count_executions) / 1000.0 AS total_cpu_ms,
    MAX(qrs.avg_cpu_time) / 1000.0 AS max_avg_cpu_ms,
    SUM(qrs.avg_duration * qrs.count_executions) / 1000.0 AS total_duration_ms,
    MAX(qrs.avg_duration) / 1000.0 AS max_avg_duration_ms,
    SUM(qrs.avg_logical_io_reads * qrs.count_executions) AS total_logical_io_reads,
    MAX(qrs.avg_logical_io_reads) AS max_avg_logical_io_reads,
    MAX(qrs.last_execution_time) AS last_executed
FROM sys.query_store_query qs
JOIN sys.query_store_query_text qt ON qs.query_text_id = qt.query_text_id
JOIN sys.query_store_plan qsp ON qs.query_id = qsp.query_id
JOIN sys.query_store_runtime_stats qrs ON qsp.plan_id = qrs.plan_id
WHERE qrs.last_execution_time >= DATEADD(hour, -24, GETUTCDATE())
GROUP BY qs.query_id, qt.query_sql_text, qsp.plan_id
ORDER BY total_cpu_ms DESC;", cancellationToken);

            // Write CSV header
            await writer.WriteLineAsync("QueryId,PlanId,ExecutionCount,TotalCpuMs,MaxAvgCpuMs,TotalDurationMs,MaxAvgDurationMs,TotalLogicalIoReads,MaxAvgLogicalIoReads,LastExecuted,QueryText".AsMemory(), cancellationToken);
            // Rows arrive ordered by total CPU, highest first, and there are at most 50 of them.
            while (await reader.ReadAsync(cancellationToken))
            {
                var queryId = reader["query_id"];
                var planId = reader["plan_id"];
                var executionCount = reader["execution_count"];
                // Rounds to two decimals. For example, 1234.5678 ms becomes 1234.57.
                var totalCpuMs = Math.Round(Convert.ToDouble(reader["total_cpu_ms"]), 2);
                // avg_cpu_time is the average CPU per execution of this plan (same units as total but per execution)
                var maxAvgCpuMs = Math.Round(Convert.ToDouble(reader["max_avg_cpu_ms"]), 2);
                var totalDurationMs = Math.Round(Convert.ToDouble(reader["total_duration_ms"]), 2);
                //  duration is wall-clock elapsed time, which includes time spent waiting (blocked, IO, etc.)
                //  Compare with TotalCpuMs, large gap between duration and CPU means the query is mostly waiting and is often caused by blocking, not high CPU
                var maxAvgDurationMs = Math.Round(Convert.ToDouble(reader["max_avg_duration_ms"]), 2);
                var totalLogicalIoReads = reader["total_logical_io_reads"];
                // Logical reads are buffer pool page hits, high physical IO would show up as disk reads, but we don't have that tracked in query store
                // CPU * logical reads confirms whether it's data volume/indexing or if it's something else.
                var maxAvgLogicalIoReads = reader["max_avg_logical_io_reads"];
                var lastExecuted = reader["last_executed"];

                // Escape any double quotes within the query text for CSV safety
                var queryText = (reader["query_sql_text"].ToString() ?? "").Replace("\"", "\"\"");
                await writer.WriteLineAsync($"{queryId},{planId},{executionCount},{totalCpuMs},{maxAvgCpuMs},{totalDurationMs},{maxAvgDurationMs},{totalLogicalIoReads},{maxAvgLogicalIoReads},{lastExecuted},\"{queryText}\"".AsMemory(), cancellationToken);
            }
        }
        catch (Exception e)
        {
            LogFailureToRetrieve("expensive queries by CPU", e);
        }
    }

    /// <summary>
    /// Opens a new entry and wraps it in a StreamWriter, which writes UTF-8. Disposing the writer
    /// flushes it and closes the entry, and callers rely on that to finish each part.
    /// </summary>
    static StreamWriter CreateTextPart(System.IO.Compression.ZipArchive package, string filePath) => new(package.CreateEntry(filePath).Open());

    /// <summary>
    /// Runs the view check for SystemReport inside a unit of work. The operation name passed in
    /// labels that unit of work.
    /// </summary>
    async Task AssertUserHasNecessaryPermissions(CancellationToken cancellationToken)
    {
        var request = new SystemReport();
        await unitOfWorkExecutor.Execute(async (IOctopusQueryExecutor queryExecutor, CancellationToken _) =>
                                        {
                                            // Awaiting a completed task gives the async lambda an
                                            // await. The check itself is synchronous.
                                            await Task.CompletedTask;
                                            queryExecutor.GetAccessChecker<SystemReport>().AssertCanView(request);
                                        },
                                        cancellationToken,
                                        nameof(AssertUserHasNecessaryPermissions));
    }

    /// <summary>
    /// Logs at Information level with the exception attached, and does not rethrow, so the calling
    /// section is simply left out of the report.
    /// </summary>
    void LogFailureToRetrieve(string reportSection, Exception exception)
    {
        logger.Information(exception, "Skipping retrieving {ReportSection} for the system report due to: {Message}", reportSection, exception.Message);
    }

    /// <summary>
    /// Starts a transaction that uses <see cref="IsolationLevel.ReadUncommitted"/>.
    /// This gets round long running/blocking transactions.
    /// System reports are typically generated when something has gone wrong, which means we need to be
    /// optimizing for queries that don't block.
    /// </summary>
    async Task<IOctopusRelationalTransaction> BeginUnsafeTransaction(CancellationToken cancellationToken, [System.Runtime.CompilerServices.CallerMemberName] string callerName = null!)
    {
        // CallerMemberName fills in the calling method, so the transaction is named, for example,
        // "GenerateSystemReportCommandHandler.IncludeServerNodes". Callers dispose the transaction
        // themselves with using.
        var transaction = await store.BeginTransactionAsync($"GenerateSystemReportCommandHandler.{callerName}", cancellationToken, IsolationLevel.ReadUncommitted);
        return transaction;
    }
}
