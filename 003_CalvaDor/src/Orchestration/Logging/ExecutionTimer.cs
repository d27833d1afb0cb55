using System.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.Logging;

/// <summary>
/// Starts a timer on construction, and closes it when Disposed. This simplifies code that
/// want to track the performance of an operation, e.g.:
///
/// using (ExecutionTimer.Begin("Executing Foo", logger))
/// {
///    // Do Foo
/// }
///
/// </summary>
public class ExecutionTimer : IDisposable
{
    readonly Stopwatch stopWatch;
    readonly string action;
    readonly string memberName;
    readonly string sourceFilePath;
    readonly ILogger logger;

    ExecutionTimer(Stopwatch stopWatch, string action, string memberName, string sourceFilePath, ILogger logger)
    {
        this.stopWatch = stopWatch;
        this.action = action;
        this.memberName = memberName;
        this.sourceFilePath = sourceFilePath;
        this.logger = logger;
    }

    public TimeSpan Elapsed => stopWatch.Elapsed;

    /// <summary>
    /// memberName and sourceFilePath are filled in by the compiler from the caller; callers should
    /// not pass them.
    /// </summary>
    public static ExecutionTimer Begin(string action, ILogger logger, [System.Runtime.CompilerServices.CallerMemberName] string memberName = "", [System.Runtime.CompilerServices.CallerFilePath] string sourceFilePath = "")
    {
        logger.Verbose("{SourceFilePath}: {MemberName}(): {Action} starting.", sourceFilePath, memberName, action);
        return new ExecutionTimer(Stopwatch.StartNew(), action, memberName, sourceFilePath, logger);
    }

    /// <summary>
    /// Disposing twice logs the completion message twice; the stopwatch is never stopped.
    /// </summary>
    public void Dispose()
    {
        logger.Verbose("{SourceFilePath}: {MemberName}(): {Action} completed in {Elapsed:000}ms.", sourceFilePath, memberName, action, stopWatch.Elapsed.TotalMilliseconds);
    }
}
