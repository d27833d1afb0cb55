// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Diagnostics;
using Octopus.Shared.Security.Masking;

namespace Octopus.Shared.Diagnostics;

/// <summary>Takes the log events written through <see cref="Log"/> (to a log file, a task log store, a crash reporter ...).</summary>
public interface ILogAppender
{
    void WriteEvent(LogEvent logEvent);
    void WriteEvents(IList<LogEvent> logEvents);
    void Flush();
}

/// <summary>
/// Where log lines go: a correlation id names the log (or a block inside it), and the values that
/// must be masked in it travel with the context. A block's id is its parent's id, a slash and a
/// new part, so the lines of a block can be found under their task.
/// </summary>
public class LogContext
{
    public LogContext(string? correlationId = null, string[]? sensitiveValues = null)
    {
        CorrelationId = string.IsNullOrWhiteSpace(correlationId) ? NewId() : correlationId;
        SensitiveValues = sensitiveValues ?? Array.Empty<string>();
    }

    public string CorrelationId { get; }

    public string[] SensitiveValues { get; }

    public static LogContext CreateNew(string? correlationId = null) => new(correlationId);

    /// <summary>A block inside this one, masking the same values.</summary>
    public LogContext CreateChild() => new(CorrelationId + "/" + NewId(), SensitiveValues);

    /// <summary>This context, masking these values as well.</summary>
    public LogContext WithSensitiveValues(IEnumerable<string>? sensitiveValues)
        => new(CorrelationId, SensitiveValues.Concat((sensitiveValues ?? Array.Empty<string>()).Where(v => !string.IsNullOrEmpty(v))).Distinct(StringComparer.Ordinal).ToArray());

    public LogContext WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

    static string NewId() => Guid.NewGuid().ToString("N");

    public override string ToString() => CorrelationId;
}

/// <summary>A log that writes into the context the caller is in, and opens, plans and closes blocks of a task log.</summary>
public interface ILogWithContext : ILog
{
    /// <summary>The context of the calling flow (the log's own context outside any block).</summary>
    LogContext CurrentContext { get; }

    /// <summary>Writes into the given context until the result is disposed.</summary>
    IDisposable WithinBlock(LogContext logContext);

    /// <summary>Plans a block with this name and writes into it until the result is disposed.</summary>
    IDisposable OpenBlock(string messageText);

    IDisposable OpenBlock(string messageFormat, params object[] args);

    /// <summary>Plans a block with this name, to be written into later (<see cref="WithinBlock"/>).</summary>
    LogContext PlanFutureBlock(string messageText);

    LogContext PlanFutureBlock(string messageFormat, params object[] args);

    /// <summary>Plans a block that groups the blocks later opened in it.</summary>
    LogContext PlanGroupedBlock(string messageText);

    /// <summary>Marks the current block as given up.</summary>
    void Abandon();

    /// <summary>Takes a given-up block up again.</summary>
    void Reinstate();

    /// <summary>Marks the current block as done.</summary>
    void Finish();
}

/// <summary>
/// The program's two logs: <see cref="Octopus"/> (task logs, written to the context of the calling
/// flow) and <see cref="System"/> (the program's own log). Every line, masked, goes to each
/// appender added with <see cref="AddAppender"/>.
/// A subclass is a log of its own: each line it takes, masked for the values of its context, becomes
/// a <see cref="LogEvent"/> handed to its <see cref="WriteEvent"/> (a buffer, a window ...).
/// </summary>
public abstract class Log : ILog
{
    readonly object contextGate = new();
    LogContext context;

    /// <summary>A log writing under the given context (its correlation id and masked values), or under a new one.</summary>
    protected Log(LogContext? logContext)
    {
        context = logContext ?? new LogContext();
    }

    public virtual string CorrelationId => context.CorrelationId;

    public virtual bool IsEnabled(LogCategory category) => true;

    public void WithSensitiveValues(string[] sensitiveValues)
    {
        lock (contextGate) context = context.WithSensitiveValues(sensitiveValues);
    }

    public void WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

    public void Write(LogCategory category, string messageText) => Write(category, null, messageText);

    public void Write(LogCategory category, Exception error) => Write(category, error, error.Message);

    public void Write(LogCategory category, Exception? error, string messageText)
    {
        if (!IsEnabled(category)) return;
        WriteEvent(new LogEvent(CorrelationId, category, Mask(messageText), error));
    }

    public void Info(string messageText) => Write(LogCategory.Info, messageText);

    public void Verbose(string messageText) => Write(LogCategory.Verbose, messageText);

    public void Verbose(Exception error) => Write(LogCategory.Verbose, error);

    public void Warn(string messageText) => Write(LogCategory.Warning, messageText);

    public void Warn(Exception error, string messageText) => Write(LogCategory.Warning, error, messageText);

    public void UpdateProgress(int progressPercentage, string messageText)
        => WriteEvent(new LogEvent(CorrelationId, LogCategory.Progress, Mask(messageText), null, progressPercentage));

    public void UpdateProgressFormat(int progressPercentage, string messageFormat, params object[] args)
        => UpdateProgress(progressPercentage, args is { Length: > 0 } ? string.Format(messageFormat, args) : messageFormat);

    /// <summary>Nothing is held back by default: each event goes to <see cref="WriteEvent"/> as it is written.</summary>
    public virtual void Flush()
    {
    }

    /// <summary>Where this log's events go.</summary>
    protected abstract void WriteEvent(LogEvent logEvent);

    string Mask(string? messageText)
    {
        var text = messageText ?? string.Empty;
        var values = context.SensitiveValues;
        if (values.Length == 0) return text;
        var mask = new SensitiveDataMask();
        mask.MaskInstancesOf(values);
        return mask.ApplyTo(text) ?? string.Empty;
    }

    static readonly object gate = new();
    static ILogAppender[] appenders = Array.Empty<ILogAppender>();
    static readonly ContextLog octopus = new("octopus");
    static readonly ContextLog system = new("system");

    public static ILogWithContext Octopus() => octopus;

    public static ILogWithContext System() => system;

    public static void AddAppender(ILogAppender appender)
    {
        lock (gate) appenders = appenders.Append(appender).ToArray();
    }

    public static void RemoveAppender(ILogAppender appender)
    {
        lock (gate) appenders = appenders.Where(a => !ReferenceEquals(a, appender)).ToArray();
    }

    internal static void Dispatch(LogEvent logEvent)
    {
        foreach (var appender in appenders)
            appender.WriteEvent(logEvent);
    }

    internal static void FlushAppenders()
    {
        foreach (var appender in appenders)
            appender.Flush();
    }

    sealed class ContextLog : ILogWithContext
    {
        readonly LogContext root;
        readonly AsyncLocal<LogContext?> current = new();

        public ContextLog(string name)
        {
            root = new LogContext(name);
        }

        public string CorrelationId => CurrentContext.CorrelationId;

        public LogContext CurrentContext => current.Value ?? root;

        public bool IsEnabled(LogCategory category) => true;

        public void WithSensitiveValues(string[] sensitiveValues) => current.Value = CurrentContext.WithSensitiveValues(sensitiveValues);

        public void WithSensitiveValue(string sensitiveValue) => WithSensitiveValues(new[] { sensitiveValue });

        public void Write(LogCategory category, string messageText) => Write(category, null, messageText);

        public void Write(LogCategory category, Exception error) => Write(category, error, error.Message);

        public void Write(LogCategory category, Exception? error, string messageText) => Write(CurrentContext, category, error, messageText, 0);

        public void UpdateProgress(int progressPercentage, string messageText)
            => Write(CurrentContext, LogCategory.Progress, null, messageText, progressPercentage);

        public void Flush() => FlushAppenders();

        public IDisposable WithinBlock(LogContext logContext)
        {
            var previous = current.Value;
            current.Value = logContext;
            return new Revert(() => current.Value = previous);
        }

        public IDisposable OpenBlock(string messageText) => WithinBlock(PlanFutureBlock(messageText));

        public IDisposable OpenBlock(string messageFormat, params object[] args) => OpenBlock(Format(messageFormat, args));

        public LogContext PlanFutureBlock(string messageText)
        {
            var block = CurrentContext.CreateChild();
            Write(block, LogCategory.Planned, null, messageText, 0);
            return block;
        }

        public LogContext PlanFutureBlock(string messageFormat, params object[] args) => PlanFutureBlock(Format(messageFormat, args));

        public LogContext PlanGroupedBlock(string messageText) => PlanFutureBlock(messageText);

        public void Abandon() => Write(CurrentContext, LogCategory.Abandoned, null, string.Empty, 0);

        public void Reinstate() => Write(CurrentContext, LogCategory.Planned, null, string.Empty, 0);

        public void Finish() => Write(CurrentContext, LogCategory.Finished, null, string.Empty, 0);

        static void Write(LogContext context, LogCategory category, Exception? error, string messageText, int progressPercentage)
        {
            var text = messageText ?? string.Empty;
            if (context.SensitiveValues.Length > 0)
            {
                var mask = new SensitiveDataMask();
                mask.MaskInstancesOf(context.SensitiveValues);
                text = mask.ApplyTo(text) ?? string.Empty;
            }
            Dispatch(new LogEvent(context.CorrelationId, category, text, error, progressPercentage));
        }

        static string Format(string messageFormat, object[] args) => args is { Length: > 0 } ? string.Format(messageFormat, args) : messageFormat;
    }

    sealed class Revert : IDisposable
    {
        Action? undo;

        public Revert(Action undo)
        {
            this.undo = undo;
        }

        public void Dispose() => Interlocked.Exchange(ref undo, null)?.Invoke();
    }
}
