/*
 * Reads and locates a task's log files, keyed by the root correlation id so that child correlation
 * ids resolve to the same paths. Path lookups go through the server log service. Reads decode one
 * file directly, or merge several files by entry time. The merged entries then go through
 * ActivityLogEntriesToTreeNodesMapper to build the trees. A read that hits malformed JSON, such as
 * a partly written entry, is retried a few times before failing with a wrapped exception.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Util;
using CalvaDor.MessageContracts.Diagnostics;
using Octopus.Shared.Util;
using Polly;
using Serilog;

namespace CalvaDor.Orchestration.Logging;

public class FileBasedServerLog : IFileBasedServerLog
{
    /// <summary>
    /// Evaluated once, when the type is first used. With multi-node logging on, readers also allow
    /// the file to be deleted while it is open.
    /// </summary>
    static readonly FileShare openFileSharingOption = new SupportMultiNodeTaskLoggingFeatureToggle().IsEnabled
        ? FileShare.ReadWrite | FileShare.Delete
        : FileShare.ReadWrite;

    readonly IServerLogService serverLogService;
    readonly IOctopusFileSystem fileSystem;
    readonly ILogEncoder logEncoder;

    public FileBasedServerLog(IServerLogService serverLogService, IOctopusFileSystem fileSystem, ILogEncoder logEncoder)
    {
        this.serverLogService = serverLogService;
        this.fileSystem = fileSystem;
        this.logEncoder = logEncoder;

        // Runs on construction, so the logs root already exists before any path is handed out.
        fileSystem.EnsureDirectoryExists(serverLogService.LogsRoot);
    }

    public string GetFilePath(CorrelationId correlationId)
    {
        var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
        return serverLogService.GetFilePath(rootCorrelationId);
    }

    public string GetServerLogPathForThisServerNode(CorrelationId correlationId)
    {
        var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
        return serverLogService.GetServerLogPathForThisServerNode(rootCorrelationId);
    }

    public string GetServerLogDirectoryForServerTask(CorrelationId correlationId)
    {
        var rootCorrelationId = RootCorrelationId.CreateFromCorrelationId(correlationId);
        return serverLogService.GetServerLogDirectoryForServerTask(rootCorrelationId);
    }

    public long GetLogSize(CorrelationId correlationId)
    {
        var filePath = GetFilePath(correlationId);

        // A log that was never written reports a size of 0 rather than throwing.
        if (fileSystem.FileExists(filePath))
        {
            return fileSystem.GetFileSize(filePath);
        }

        return 0;
    }

    public List<ActivityLogTreeNode> ReadLogsFromFileSystem(IList<string> filePaths, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        var logFileAccessBackOff = TimeSpan.FromMilliseconds(50);

        //We have seen build errors where we open a file just as a deploy is being logged
        try
        {
            // WaitAndRetry(3) allows up to four attempts in total, 50 ms apart. Each attempt
            // reopens and rereads every file from the start. Only JsonReaderException is retried,
            // and it is wrapped once the retries run out.
            var retryPolicy = Policy
                .Handle<JsonReaderException>()
                .WaitAndRetry(3, i => logFileAccessBackOff);
            return retryPolicy.Execute(() => MapActivityLogEntriesToTreeNodes(filePaths, correlationId, taskState, options));
        }
        catch (JsonReaderException ex)
        {
            throw new Exception("An error occured reading the log file. This does not affect the deployment. This usually indicates a problem with the storage interface if using a SAN, or the network if using NAS or DFS. See https://issues.example/3550.", ex);
        }
    }

    List<ActivityLogTreeNode> MapActivityLogEntriesToTreeNodes(IList<string> filePaths, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        // An empty list falls through to ReadMany, just like a list of two or more paths.
        if (filePaths.Count == 1)
            return ReadSingleFile(filePaths[0], correlationId, taskState, options);

        return ReadMany(filePaths, correlationId, taskState, options);
    }

    List<ActivityLogTreeNode> ReadSingleFile(string filePath, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        using var stream = OpenTaskLogAsFileStream(filePath);
        using var reader = new StreamReader(stream);
        // The mapper enumerates the decoded entries in full before returning, so the reader is
        // still open for every entry it reads.
        return ActivityLogEntriesToTreeNodesMapper.MapActivityLogEntriesToTreeNodes(logEncoder.DecodeAll(reader, IncompleteLogStrategy.BreakOnIncompleteLine), correlationId, taskState, options);
    }

    List<ActivityLogTreeNode> ReadMany(IList<string> filePaths, CorrelationId correlationId, ServerTaskState taskState, ActivityLogOptions options)
    {
        //To determine log order we rely on streaming files in order of creation which does not necessarily mean they are in LogEntry date order.
        using var disposables = new DisposableCollection();

        // ToList forces every file to be opened up front. Each stream is registered for disposal,
        // so all streams opened so far are closed when the method exits, including when a later
        // open throws.
        var openFileSteams = filePaths
            .AsParallel()
            .Select(filePath => disposables.Add(OpenTaskLogAsFileStream(filePath)))
            .ToList();
        var readeresAsParallelIEnumerable = openFileSteams
            .AsParallel()
            .Select(stream => disposables.Add(new StreamReader(stream)))
            .ToList()
            .AsParallel();

        //This reads the first few items off each reader as a way to "pre-fetch" the data, meaning less wait time later on when we start iterating
        readeresAsParallelIEnumerable.ForAll(i => { i.Peek(); });

        // Each file's entries are assumed to be in OccurredAt order already, and the merge
        // interleaves them by that timestamp. The trees are built inside the using scope, before
        // the readers are disposed.
        return ActivityLogEntriesToTreeNodesMapper.MapActivityLogEntriesToTreeNodes(
            readeresAsParallelIEnumerable
                .Select(reader => logEncoder.DecodeAll(reader, IncompleteLogStrategy.BreakOnIncompleteLine))
                .ToList()
                .MergeAlreadySortedEnumerables(e => e.Item2.OccurredAt),
            correlationId,
            taskState,
            options);
    }

    static FileStream OpenTaskLogAsFileStream(string filePath)
    {
        return new FileStream(filePath, FileMode.Open, FileAccess.Read, openFileSharingOption, bufferSize: 65536); // Means try opening .net recommended buffer size. See docs for FileStream
    }
}
