/*
 * Builds a server log writer for a root correlation id. Entries pass first through an
 * early-warning circuit breaker and then to a processor that appends them to the log file. Whether
 * the file is the shared task log or this node's own file depends on the multi-node toggle and on
 * whether the id is a rolled one.
 */
using System.Collections.Concurrent;
using Octopus.Core.Model.Logging;
using Octopus.Core.Orchestration.Logging.Processing;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.Logging.Processors;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Orchestration.Logging;

public class FileBasedWriterBuilder : IWriterBuilder
{
    readonly ILogEncoder logEncoder;
    readonly IRawRelationalStore store;
    readonly IOctopusFileSystem fileSystem;
    readonly IFileBasedServerLog fileBasedServerLog;
    readonly ILogger logger;
    readonly SupportMultiNodeTaskLoggingFeatureToggle multiNodeSupport;

    public FileBasedWriterBuilder(ILogEncoder logEncoder, IRawRelationalStore store, IOctopusFileSystem fileSystem, IFileBasedServerLog fileBasedServerLog, ILogger logger, SupportMultiNodeTaskLoggingFeatureToggle multiNodeSupport)
    {
        this.logEncoder = logEncoder;
        this.store = store;
        this.fileSystem = fileSystem;
        this.fileBasedServerLog = fileBasedServerLog;
        this.logger = logger;
        this.multiNodeSupport = multiNodeSupport;
    }

    public IServerLogWriter BuildWriter(RootCorrelationId rootCorrelationId)
    {
        AppendToLogFile? appendToLogFile = null;
        try
        {
            var logFilePath = LogFilePath(rootCorrelationId);

            // The file appender is created and initialized before anything else that can throw, so
            // the catch below can close it.
            appendToLogFile = new AppendToLogFile(logEncoder, fileSystem, logFilePath).Initialize();
            var earlyWarningCircuitBreaker = new ServerTaskEarlyWarningCircuitBreaker(rootCorrelationId, store, logger);

            return new ServerLogWriter(rootCorrelationId, new Core.Orchestration.Logging.Processing.ILogEntryProcessor[] {earlyWarningCircuitBreaker, appendToLogFile}, logger);
        }
        catch
        {
            // If building the circuit breaker or the writer fails, the already-opened appender is
            // disposed before the exception is rethrown.
            appendToLogFile?.Dispose();
            throw;
        }
    }

    string LogFilePath(RootCorrelationId rootCorrelationId)
    {
        // With the toggle off, or for a rolled id, the single shared log file is used. Otherwise
        // the per-task directory is created first, and this node writes to its own file inside it.
        if (!multiNodeSupport.IsEnabled || RollingLogAppender.IsRolledCorrelationId(rootCorrelationId))
            return fileBasedServerLog.GetFilePath(rootCorrelationId);

        Directory.CreateDirectory(fileBasedServerLog.GetServerLogDirectoryForServerTask(rootCorrelationId));
        return fileBasedServerLog.GetServerLogPathForThisServerNode(rootCorrelationId);
    }
}
