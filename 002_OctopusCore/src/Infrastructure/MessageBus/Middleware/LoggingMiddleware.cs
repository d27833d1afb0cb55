/*
 * Wraps the dispatch of a message bus message to its handler in a timed log operation that names
 * the message type, sequence number, consumer group and handler type. It marks the operation
 * complete when the rest of the pipeline succeeds and abandons it otherwise.
 */
using Octopus.Core.Infrastructure.Logging;
using Serilog;
using Serilog.Events;

namespace Octopus.Core.Infrastructure.MessageBus.Middleware;

public class LoggingMiddleware : IMessageBusMiddleware
{
    readonly ILogger logger;

    public LoggingMiddleware(ILogger logger)
    {
        this.logger = logger;
    }

    public async Task Invoke(MessageContext context, Func<CancellationToken, Task> next, CancellationToken cancellationToken)
    {
        // The operation logs at Verbose and is configured with a five-second warning duration.
        using var op = logger
            .BeginTimedOperation("Dispatching {EventType} {SequenceNumber} for {ConsumerGroupId} to {HandlerType}",
                context.Message.GetType().Name,
                context.SequenceNumber,
                context.ConsumerGroupId,
                context.HandlerType.FullName
            )
            .WithLogEventLevel(LogEventLevel.Verbose)
            .WithWarningDuration(TimeSpan.FromSeconds(5));

        try
        {
            await next(cancellationToken);
            op.Complete();
        }
        catch (Exception ex)
        {
            // Abandoned at Warning with the exception, then rethrown so outer middleware still
            // sees the failure.
            op.Abandon(LogEventLevel.Warning, ex);
            throw;
        }
    }
}
