using System.Diagnostics;
using Octopus.FeatureToggles;
using Serilog;
using Serilog.Context;
using Serilog.Core;
using Serilog.Events;

namespace Octopus.Core.Infrastructure.Logging;

/// <summary>
/// An IDisposable logging operation that logs the start and end of the operation and the duration.
/// </summary>
public class Operation : IDisposable
{
    readonly object[] args;
    readonly long startTimestamp;
    long? endTimestamp;
    readonly ILogger logger;
    readonly string messageTemplateWithOutcome;
    readonly IDisposable logContext;
    Exception exception;
    bool isCompleted;
    bool isDisposed;
    /// <summary>
    /// With MaxValue the elapsed time is always below the threshold, so the level never escalates
    /// to Warning unless a threshold is set.
    /// </summary>
    TimeSpan warningThreshold = TimeSpan.MaxValue; // if a warning is not set, never escalate to Warning level
    LogEventLevel completionLogEventLevel = LogEventLevel.Information;
    readonly bool shouldEmitLogMessages;

    public Operation(ILogger logger, string messageTemplate, object[] args, bool logStartMessage = true, InstanceFeatureToggle? featureToggle = null)
    {
        var operationId = Guid.NewGuid().ToString("n");
        // The same id is pushed to the ambient LogContext and also attached to this logger, so
        // events logged elsewhere during the operation carry it too. The pushed context is
        // released in Dispose.
        logContext = LogContext.PushProperty("TimedOperation", operationId);
        this.logger = logger.ForContext("TimedOperation", operationId);
        this.args = args;
        startTimestamp = Stopwatch.GetTimestamp();
        isDisposed = false;

        // Without a toggle, messages are emitted; a disabled toggle silences the start, completion
        // and warning messages.
        shouldEmitLogMessages = featureToggle?.IsEnabled ?? true;
        
        if (shouldEmitLogMessages && logStartMessage)
        {
            logger.Verbose(messageTemplate + " starting.", args);
        }
        
        // The two appended placeholders are filled by adding the outcome and elapsed milliseconds
        // after the caller's args, e.g. "succeeded" and 42.
        messageTemplateWithOutcome = messageTemplate + " {Outcome} after {Elapsed:000}ms.";
    }
    
    /// <summary>
    /// Is the operation abandoned.
    /// Initial example: a request that allocates log messages were to be put into a background job;
    /// so the messages do not assign a timestamp of actual fulfilment but rather when allocated.
    /// Abandoning means that the logging already happened in a different context.
    /// The logging operation was only used to record the allocation time and no more log messages
    /// should be generated for the now-successful context operation.
    /// </summary>
    public bool IsAbanonded { get; private set; }

    /// <summary>
    /// Until Dispose records the end timestamp, this keeps measuring up to the current time.
    /// </summary>
    public TimeSpan Elapsed => Stopwatch.GetElapsedTime(startTimestamp, endTimestamp ?? Stopwatch.GetTimestamp());

    /// <summary>
    /// Associate an exception with the operation. Allows a message template to include an exception stacktrace.
    /// </summary>
    /// <param name="ex">the exception to associate</param>
    public void SetException(Exception ex)
    {
        exception = ex;
    }

    /// <summary>
    /// Change the log level that will be used when this operation is completed with the <see cref="Complete()"/> method. 
    /// </summary>
    /// <param name="logEventLevel">The log event will be used when completing the oeperation with the provided method.</param>
    /// <returns>The operation that originated the change.</returns>
    public Operation WithLogEventLevel(LogEventLevel logEventLevel)
    {
        completionLogEventLevel = logEventLevel;
        return this;
    }

    /// <summary>
    /// If this operation exceeds the specified duration, log an operation at level Warning on <see cref="Complete()"/>.
    /// This is independant of the setting made in <see cref="WithLogEventLevel(LogEventLevel)"/>.
    /// </summary>
    public Operation WithWarningDuration(TimeSpan warnAfter)
    {
        warningThreshold = warnAfter;
        return this;
    }

    /// <summary>
    /// Complete the operation. If the operation has already been completed or is marked abandoned, this is a no-op.
    /// </summary>
    public void Complete(Func<ILogger, ILogger>? loggerAction = null)
    {
        // A second Complete call does nothing, unlike Fail and Abandon, which throw.
        if (isCompleted || IsAbanonded) return;
        if (shouldEmitLogMessages)
        {
            // The elapsed time reaching the threshold forces Warning even when a lower level was
            // chosen with WithLogEventLevel.
            var level = Elapsed < warningThreshold
                ? completionLogEventLevel
                : LogEventLevel.Warning;

            var elapsedTime = (long)Elapsed.TotalMilliseconds;
            var logArgs = args.Concat(new object[] { "succeeded", elapsedTime }).ToArray();

            var logger = loggerAction is not null ? loggerAction(this.logger) : this.logger;
            logger.Write(level, exception, messageTemplateWithOutcome, logArgs);
        }

        isCompleted = true;
        Dispose();
    }

    /// <summary>
    /// Complete the operation without logging. If the operation is marked abandoned, this should throw a InvalidOperationException.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the operation has already been completed or abandoned.</exception>
    public void CompleteWithoutLogging()
    {
        if (isCompleted || IsAbanonded)
        {
            throw new InvalidOperationException("This logging operation has already been completed or abandoned.");
        }

        isCompleted = true;
        Dispose();
    }

    /// <summary>
    /// Signal that the operation has failed. This will log the operation at the specified level.
    /// If the operation is marked abandoned, this should throw a InvalidOperationException.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the operation has already been completed or abandoned.</exception>
    public void Fail(LogEventLevel logEventLevel, Exception? ex = null)
    {
        if (isCompleted || IsAbanonded)
        {
            throw new InvalidOperationException("This logging operation has already been completed or abandoned.");
        }

        if (ex is not null)
        {
            SetException(ex);
        }

        var elapsedTime = (long)Elapsed.TotalMilliseconds;
        var logArgs = args.Concat(new object[] { "failed", elapsedTime }).ToArray();
        // Failure messages are written even when the feature toggle disables other messages.
        logger.Write(logEventLevel, exception, messageTemplateWithOutcome, logArgs);

        isCompleted = true;
        Dispose();
    }

    /// <summary>
    /// Signal that the operation has been abandoned. The operation is logged at the completion level with an abandoned outcome.
    /// An exception can be associated with the abandoned operation.</summary>
    /// <exception cref="InvalidOperationException">Thrown if the operation has already been completed or abandoned.</exception>
    public void Abandon(Exception? ex = null)
    {
        // Abandon uses the same completion level as Complete, not Warning.
        Abandon(completionLogEventLevel, ex);
    }

    /// <summary>
    /// Signal that the operation has been abandoned. The operation is logged at the specified level with an abandoned outcome.
    /// An exception can be associated with the abandoned operation.</summary>
    /// <exception cref="InvalidOperationException">Thrown if the operation has already been completed or abandoned.</exception>
    public void Abandon(LogEventLevel logEventLevel, Exception? ex = null)
    {
        if (isCompleted || IsAbanonded)
        {
            throw new InvalidOperationException("This logging operation has already been completed or abandoned.");
        }

        if (ex is not null)
        {
            SetException(ex);
        }

        var elapsedTime = (long)Elapsed.TotalMilliseconds;
        var logArgs = args.Concat(new object[] { "abandoned", elapsedTime }).ToArray();
        logger.Write(logEventLevel, exception, messageTemplateWithOutcome, logArgs);

        // The flag is set only after logging, so Dispose sees the operation as finished and does
        // not abandon it again.
        IsAbanonded = true;
        Dispose();
    }

    /// <summary>
    /// Dispose the operation. This will abandon the operation if it has not already been completed or abandoned.
    /// </summary>
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // Disposing an operation that was never completed logs it as abandoned; Abandon then calls
        // back into Dispose to finish cleanup.
        if (!isCompleted && !IsAbanonded)
        {
            Abandon();
            return;
        }

        logContext.Dispose();
        isDisposed = true;
        // The end timestamp is set at disposal, so Elapsed stays fixed afterwards.
        endTimestamp = Stopwatch.GetTimestamp();
    }
}

/// <summary>
/// Extension methods to create <see cref="Operation"/> instances from an <see cref="ILogger"/>.
/// </summary>
public static class SerilogTimingExtensionMethods
{
    [MessageTemplateFormatMethod("messageTemplate")]
    public static Operation BeginTimedOperation(this ILogger logger, string messageTemplate, params object[] args)
    {
        return new Operation(logger, messageTemplate, args);
    }

    [MessageTemplateFormatMethod("messageTemplate")]
    public static Operation BeginTimedOperation(this ILogger logger, InstanceFeatureToggle? featureToggle, string messageTemplate, params object[] args)
    {
        return new Operation(logger, messageTemplate, args, featureToggle: featureToggle);
    }
}
