/*
 * Sends log text, tagged with a correlation id, to a shared set of appenders. Every message goes
 * through a sensitive-value masker, whose callback builds the LogEvent that WriteEvent hands to
 * each appender. Child logs get ids shaped like a path, "parent/<32 hex digits>", and each child
 * gets its own masker state. That state is registered with the state provider and seeded with the
 * parent's sensitive values. The nested factory keeps active logs in a concurrent dictionary keyed
 * by correlation id. Create or a block method must add a log before Get or GetChildContext can
 * find it, and Finish removes the log and writes a Finished event.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Diagnostics.ExecutionsV2;
using Octopus.Shared.Diagnostics.Formatters;
using Octopus.Shared.Util;

namespace Octopus.Core.Diagnostics;

public class TaskLog : IChildContextTaskLog
{
    /// <summary>
    /// The appenders are enumerated once into a new list, so later changes to the source sequence
    /// do not alter this log's set. A null correlationId is replaced by a fresh GUID in hyphenated
    /// form. The masker receives a callback that turns each masked string and its WriteEventArgs
    /// into a LogEvent for WriteEvent, so only masked text reaches the appenders.
    /// </summary>
    protected TaskLog(
        IEnumerable<ITaskLogAppender> appenders,
        CorrelationId? parentCorrelationId,
        string? correlationId,
        ITaskLogStateProvider taskLogStateProvider,
        SensitiveValueMaskerState<WriteEventArgs> sensitiveValueMaskerState)
    {
        Appenders = new List<ITaskLogAppender>(appenders);
        CorrelationId = correlationId ?? Guid.NewGuid().ToString();
        ParentCorrelationId = parentCorrelationId;
        this.taskLogStateProvider = taskLogStateProvider;
        SensitiveValueMasker = new SensitiveValueMasker<WriteEventArgs>((s, args) => { WriteEvent(new LogEvent(correlationId!, args.Category, s, args.Error, args.ProgressPercentage)); },
                                                                        sensitiveValueMaskerState);
    }

    /// <summary>
    /// All six level checks go through IsEnabled, which returns true for every category.
    /// </summary>
    public bool IsVerboseEnabled => IsEnabled(LogCategory.Verbose);

    public bool IsErrorEnabled => IsEnabled(LogCategory.Error);

    public bool IsFatalEnabled => IsEnabled(LogCategory.Fatal);

    public bool IsInfoEnabled => IsEnabled(LogCategory.Info);

    public bool IsTraceEnabled => IsEnabled(LogCategory.Trace);

    public bool IsWarnEnabled => IsEnabled(LogCategory.Warning);

    /// <summary>
    /// Each child or child context copies this collection into its own list, but the appender
    /// instances themselves are shared with the parent.
    /// </summary>
    protected readonly IReadOnlyCollection<ITaskLogAppender> Appenders;

    public string CorrelationId { get; }

    public CorrelationId? ParentCorrelationId { get; }

    /// <summary>
    /// Every write passes through this masker. Flush empties it before the appenders are flushed.
    /// </summary>
    protected readonly SensitiveValueMasker<WriteEventArgs> SensitiveValueMasker;
    private readonly ITaskLogStateProvider taskLogStateProvider;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens or slashes, so a generated segment never
    /// adds a separator that GetParentCorrelationId would split on.
    /// </summary>
    private static string GenerateId()
    {
        return Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// For a parent id "abc", the child id is "abc/&lt;32 hex&gt;" and the child's
    /// ParentCorrelationId is "abc". The state provider throws if a state already exists for the
    /// child id; the fresh GUID segment makes each id new. The child's state is seeded with the
    /// sensitive values this log's masker holds at the moment of the call.
    /// </summary>
    private TaskLog CreateChild()
    {
        var childCorrelationId = CorrelationId + "/" + GenerateId();
        var taskLogState = taskLogStateProvider.CreateForTaskLog(childCorrelationId.ToCorrelationId(), SensitiveValueMasker.SensitiveValues);

        return new TaskLog(Appenders, CorrelationId.ToCorrelationId(), childCorrelationId, taskLogStateProvider, taskLogState.SensitiveValueMaskerState);
    }

    /// <summary>
    /// The message is formatted only when args has entries, so a message with no args keeps any
    /// literal braces instead of failing in string.Format. The child is flushed before the parent,
    /// so the block's opening line is pushed out before anything the parent has pending.
    /// </summary>
    private TaskLog CreateBlock(string messageFormat, params object[] args)
    {
        var child = CreateChild();
        child.Write(LogCategory.Info, args.SafeAny() ? string.Format(messageFormat, args) : messageFormat);

        child.Flush();
        Flush();

        return child;
    }

    /// <summary>
    /// The new state combines this log's current sensitive values with the extra ones and is stored
    /// under childTaskLogStateId. The provider throws if that id is already registered.
    /// </summary>
    public IChildContextTaskLog ChildContext(TaskLogStateId childTaskLogStateId, string[] sensitiveValues)
    {
        var allSensitiveValues = SensitiveValueMasker.SensitiveValues.Concat(sensitiveValues).ToArray();

        var taskLogState = taskLogStateProvider.CreateForChildContext(childTaskLogStateId, CorrelationId.ToCorrelationId(), allSensitiveValues);

        return CreateChildContextTaskLog(taskLogState);
    }

    /// <summary>
    /// The result has the same CorrelationId and ParentCorrelationId as this log, so its events
    /// carry identical ids. Only the masker state differs.
    /// </summary>
    private TaskLog CreateChildContextTaskLog(TaskLogState taskLogState)
    {
        return new TaskLog(Appenders, ParentCorrelationId, CorrelationId, taskLogStateProvider, taskLogState.SensitiveValueMaskerState);
    }

    /// <summary>
    /// Works like CreateBlock, but the text is never passed to string.Format.
    /// </summary>
    private TaskLog PlanGroupedBlock(string messageText)
    {
        var child = CreateChild();
        child.Write(LogCategory.Info, messageText);

        child.Flush();
        Flush();

        return child;
    }

    /// <summary>
    /// Differs from CreateBlock only in writing the opening line with the PlannedFuture category
    /// instead of Info.
    /// </summary>
    private TaskLog PlanFutureBlock(string messageFormat, params object[] args)
    {
        var child = CreateChild();
        child.Write(LogCategory.PlannedFuture, args.SafeAny() ? string.Format(messageFormat, args) : messageFormat);

        child.Flush();
        Flush();

        return child;
    }

    public void Abandon()
    {
        Write(LogCategory.Abandon, "Abandon");
        // MUST flush when Abandoning or we'll lose our Write
        Flush();
    }

    /// <summary>
    /// Writes the same PlannedFuture category that PlanFutureBlock uses, and flushes straight away,
    /// as Abandon does.
    /// </summary>
    public void Reinstate()
    {
        Write(LogCategory.PlannedFuture, "Reinstate");
        Flush();
    }

    /// <summary>
    /// Every category counts as enabled, so each IsEnabled guard in this class always passes.
    /// </summary>
    public bool IsEnabled(LogCategory category)
    {
        return true;
    }

    /// <summary>
    /// Called only by the factory's Finish, after the log has been removed from the factory's
    /// cache.
    /// </summary>
    private void Finish()
    {
        Write(LogCategory.Finished, "Finished");
        Flush();
    }

    /// <summary>
    /// The values are added to this log's own masker and affect later writes through it.
    /// </summary>
    public void WithSensitiveValues(string[] sensitiveValues)
    {
        SensitiveValueMasker.WithSensitiveValues(sensitiveValues);
    }

    public void WithSensitiveValue(string sensitiveValue)
    {
        SensitiveValueMasker.WithSensitiveValue(sensitiveValue);
    }

    /// <summary>
    /// The level methods differ only in the category they pass: Trace, Verbose, Info, Warning (for
    /// Warn), Error and Fatal. Each overload set forwards to the matching Write form.
    /// </summary>
    public void Trace(string messageText)
    {
        Write(LogCategory.Trace, messageText);
    }

    public void Trace(Exception error)
    {
        Write(LogCategory.Trace, error);
    }

    public void Trace(Exception error, string messageText)
    {
        Write(LogCategory.Trace, error, messageText);
    }

    public void Verbose(string messageText)
    {
        Write(LogCategory.Verbose, messageText);
    }

    public void Verbose(Exception error)
    {
        Write(LogCategory.Verbose, error);
    }

    public void Verbose(Exception error, string messageText)
    {
        Write(LogCategory.Verbose, error, messageText);
    }

    public void Info(string messageText)
    {
        Write(LogCategory.Info, messageText);
    }

    public void Info(Exception error)
    {
        Write(LogCategory.Info, error);
    }

    public void Info(Exception error, string messageText)
    {
        Write(LogCategory.Info, error, messageText);
    }

    public void Warn(string messageText)
    {
        Write(LogCategory.Warning, messageText);
    }

    public void Warn(Exception error)
    {
        Write(LogCategory.Warning, error);
    }

    public void Warn(Exception error, string messageText)
    {
        Write(LogCategory.Warning, error, messageText);
    }

    public void Error(string messageText)
    {
        Write(LogCategory.Error, messageText);
    }

    public void Error(Exception error)
    {
        Write(LogCategory.Error, error);
    }

    public void Error(Exception error, string messageText)
    {
        Write(LogCategory.Error, error, messageText);
    }

    public void Fatal(string messageText)
    {
        Write(LogCategory.Fatal, messageText);
    }

    public void Fatal(Exception error)
    {
        Write(LogCategory.Fatal, error);
    }

    public void Fatal(Exception error, string messageText)
    {
        Write(LogCategory.Fatal, error, messageText);
    }

    public void Write(LogCategory category, string messageText)
    {
        if (IsEnabled(category))
            Write(category, null, messageText);
    }

    /// <summary>
    /// A null exception writes nothing. Otherwise the message text is the exception's PrettyPrint
    /// output.
    /// </summary>
    public void Write(LogCategory category, Exception error)
    {
        if (error == null)
            return;
        if (IsEnabled(category)) Write(category, error, error.PrettyPrint());
    }

    /// <summary>
    /// Every non-format write ends here. The masker sanitizes messageText, then invokes the
    /// constructor's callback with the masked string and these args, which carry this log's id, the
    /// category and the unpacked error.
    /// </summary>
    public void Write(LogCategory category, Exception? error, string messageText)
    {
        if (IsEnabled(category)) SensitiveValueMasker.SafeSanitize(messageText, new WriteEventArgs(CorrelationId, category, error?.UnpackFromContainers()));
    }

    /// <summary>
    /// Appenders receive each event in collection order. An appender that throws stops delivery to
    /// the ones after it.
    /// </summary>
    private void WriteEvent(LogEvent logEvent)
    {
        foreach (var link in Appenders) link.WriteEvent(logEvent);
    }

    public void WriteFormat(LogCategory category, string messageFormat, params object[] args)
    {
        WriteFormat(category, null, messageFormat, args);
    }

    public void WriteFormat(LogCategory category, Exception? error, string messageFormat, params object[] args)
    {
        if (!IsEnabled(category))
            return;

        // The two-argument overload passes a null error, so unpacking only happens when there is one.
        SensitiveValueMasker.SafeSanitize(SafeFormat(messageFormat, args), new WriteEventArgs(CorrelationId, category, error?.UnpackFromContainers()));
    }

    /// <summary>
    /// Formatting errors never reach the caller. For format "Got {0} and {1}" with args ["a"],
    /// string.Format throws, and the result is "Got {0} and {1} (a) =&gt; " followed by the
    /// exception message. Null arguments are left out of the joined list, and a null format becomes
    /// an empty string.
    /// </summary>
    private static string SafeFormat(string? messageFormat, object?[] args)
    {
        try
        {
            return string.Format(new PluralStringFormatter(), messageFormat!, args);
        }
        catch (Exception ex)
        {
            var formatString = messageFormat ?? string.Empty;
            var actualParams = string.Join(",", (args ?? Array.Empty<object?>()).WhereNotNull());

            return $"{formatString} ({actualParams}) => {ex.Message}";
        }
    }

    public void TraceFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Trace, messageFormat, args);
    }

    public void TraceFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Trace, error, format, args);
    }

    public void VerboseFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Verbose, messageFormat, args);
    }

    public void VerboseFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Verbose, error, format, args);
    }

    public void InfoFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Info, messageFormat, args);
    }

    public void InfoFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Info, error, format, args);
    }

    public void WarnFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Warning, messageFormat, args);
    }

    public void WarnFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Warning, error, format, args);
    }

    public void ErrorFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Error, messageFormat, args);
    }

    public void ErrorFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Error, error, format, args);
    }

    public void FatalFormat(string messageFormat, params object[] args)
    {
        WriteFormat(LogCategory.Fatal, messageFormat, args);
    }

    public void FatalFormat(Exception error, string format, params object[] args)
    {
        WriteFormat(LogCategory.Fatal, error, format, args);
    }

    /// <summary>
    /// The masker is flushed before the appenders, so anything its flush emits through WriteEvent
    /// is already delivered before each appender flushes this correlation id.
    /// </summary>
    public void Flush()
    {
        SensitiveValueMasker.Flush();
        foreach (var link in Appenders)
            link.Flush(CorrelationId);
    }

    /// <summary>
    /// Progress has no IsEnabled check. The percentage travels in the WriteEventArgs to the
    /// LogEvent the masker callback builds.
    /// </summary>
    public void UpdateProgress(int progressPercentage, string messageText)
    {
        SensitiveValueMasker.SafeSanitize(messageText, new WriteEventArgs(CorrelationId, LogCategory.Progress, null, progressPercentage));
    }

    /// <summary>
    /// Uses plain string.Format rather than SafeFormat, so a malformed format string throws to the
    /// caller.
    /// </summary>
    public void UpdateProgressFormat(int progressPercentage, string messageFormat, params object[] args)
    {
        UpdateProgress(progressPercentage, string.Format(messageFormat, args));
    }

    /// <summary>
    /// Trims the last "/" segment. "a/b/c" gives "a/b", while "a" (no slash) and "/x" (slash at
    /// index 0) both give null.
    /// </summary>
    static CorrelationId? GetParentCorrelationId(CorrelationId childId)
    {
        var lastSeparatorIndex = childId.Value.LastIndexOf('/');
        if (lastSeparatorIndex <= 0)
            return null;
        return childId.Value.Substring(0, lastSeparatorIndex).ToCorrelationId();
    }

    /// <summary>
    /// The cache maps each active correlation id to its log. Entries come from Create and the block
    /// methods, and Finish removes them.
    /// </summary>
    public class TaskLogFactory : ITaskLogFactory
    {
        private readonly IEnumerable<ITaskLogAppender> appenders;
        private readonly ITaskLogStateProvider taskLogStateProvider;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskLog> cache = [];

        public TaskLogFactory(IEnumerable<ITaskLogAppender> appenders, ITaskLogStateProvider taskLogStateProvider)
        {
            this.appenders = appenders;
            this.taskLogStateProvider = taskLogStateProvider;
        }

        /// <summary>
        /// Throws for ids never created or already finished.
        /// </summary>
        public ITaskLog Get(CorrelationId correlationId)
        {
            return cache.ContainsKey(correlationId.Value)
                ? cache[correlationId.Value]
                : throw new ArgumentException($"CorrelationId {correlationId} is not currently active");
        }

        /// <summary>
        /// Repeated calls with the same id return the cached instance. If GetOrAdd runs the factory
        /// more than once under contention, GetOrCreateForTaskLog is idempotent, so every run uses
        /// the same state. The parent id is derived from the string itself, so "a/b" gets parent
        /// "a" even if "a" was never created.
        /// </summary>
        public ITaskLog Create(CorrelationId correlationId)
        {
            var parentId = GetParentCorrelationId(correlationId);
            // As a top-level Task, there are cases where we want to create the same TaskLog multiple 
            // times e.g. a retry
            return cache.GetOrAdd(
                correlationId.Value,
                c =>
                {
                    var taskLogState = taskLogStateProvider.GetOrCreateForTaskLog(c.ToCorrelationId());

                    return new TaskLog(appenders, parentId, c, taskLogStateProvider, taskLogState.SensitiveValueMaskerState);
                });
        }

        public IChildContextTaskLog GetChildContext(CorrelationId correlationId, TaskLogStateId childTaskLogStateId)
        {
            if (!cache.TryGetValue(correlationId.Value, out var taskLog))
            {
                throw new ArgumentException($"CorrelationId {correlationId} is not currently active");
            }

            // note that we do not cache child TaskLogs, only GetOrAdd the first time, we can create errors if both the parent and the child are writing at the same time
            var taskLogState = taskLogStateProvider.GetForChildContext(childTaskLogStateId);

            return taskLog.CreateChildContextTaskLog(taskLogState);
        }

        /// <summary>
        /// The null args make the child skip string.Format and write the text verbatim.
        /// </summary>
        public ITaskLog CreateBlock(ITaskLog taskLog, string messageText)
        {
            return CreateBlock(taskLog, messageText, null);
        }

        /// <summary>
        /// The log must be a TaskLog instance, or the cast throws InvalidCastException. Indexer
        /// assignment replaces any cached log with the same id.
        /// </summary>
        public ITaskLog CreateBlock(ITaskLog taskLog, string messageFormat, params object[] args)
        {
            var child = ((TaskLog)taskLog).CreateBlock(messageFormat, args);
            cache[child.CorrelationId] = child;

            return child;
        }

        public ITaskLog PlanGroupedBlock(ITaskLog taskLog, string messageText)
        {
            var child = ((TaskLog)taskLog).PlanGroupedBlock(messageText);
            cache[child.CorrelationId] = child;

            return child;
        }

        public ITaskLog PlanFutureBlock(ITaskLog taskLog, string messageText)
        {
            return PlanFutureBlock(taskLog, messageText, null);
        }

        public ITaskLog PlanFutureBlock(ITaskLog taskLog, string messageFormat, params object[] args)
        {
            var child = ((TaskLog)taskLog).PlanFutureBlock(messageFormat, args);
            cache[child.CorrelationId] = child;

            return child;
        }

        /// <summary>
        /// A log missing from the cache gets no Finished event, so a second Finish does nothing.
        /// The instance finished is the cached one for the id. For a child context log, which
        /// shares its parent's id, that is the parent log.
        /// </summary>
        public void Finish(ITaskLog taskLog)
        {
            if (cache.TryRemove(taskLog.CorrelationId, out var target))
            {
                target.Finish();
            }
        }

        /// <summary>
        /// Creates an empty task log state if none exists yet for this id.
        /// </summary>
        public SensitiveStringArray GetSensitiveValues(CorrelationId logCorrelationId)
        {
            return taskLogStateProvider.GetOrCreateForTaskLog(logCorrelationId).SensitiveValueMaskerState.SensitiveValues;
        }
    }
}
