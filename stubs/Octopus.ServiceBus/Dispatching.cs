// Stand-in for the Octopus.ServiceBus.Abstractions library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using Microsoft.Data.SqlClient;
using NServiceBus;
using NServiceBus.Extensibility;

namespace Octopus.ServiceBus.Abstractions;

/// <summary>Sends a command with the options the dispatcher prepared.</summary>
public interface ICommandSender
{
    Task Send(ICommand command, SendOptions options, CancellationToken cancellationToken);
}

/// <summary>Publishes an event with the options the dispatcher prepared.</summary>
public interface IEventPublisher
{
    Task Publish(IEvent fact, PublishOptions options, CancellationToken cancellationToken);
}

/// <summary>
/// Headers that carry a delay inside the message itself, for sends that cannot use the transport's
/// delayed delivery (a send enlisted in the caller's own SQL transaction). The receiving endpoint
/// re-sends such a message with a real delay once it reads "Octopus.ProcessAtOrAfter".
/// </summary>
public static class DelayedMessageHeaders
{
    public const string ProcessAtOrAfter = "Octopus.ProcessAtOrAfter";
    public const string DelayedMessageId = "Octopus.ProcessAtOrAfter.DelayedMessageId";

    /// <summary>
    /// Stamps the options with the UTC time (round-trip "o" format) at or after which the message
    /// may be processed, and with the id the delayed copy of the message is to carry.
    /// </summary>
    public static void Apply(ExtendableOptions options, TimeSpan delay)
    {
        var processAtOrAfter = DateTime.UtcNow + (delay < TimeSpan.Zero ? TimeSpan.Zero : delay);
        options.SetHeader(ProcessAtOrAfter, processAtOrAfter.ToString("o", CultureInfo.InvariantCulture));
        options.SetHeader(DelayedMessageId, Guid.NewGuid().ToString());
    }
}

/// <summary>
/// Sends commands and publishes events inside the caller's open SQL transaction, so that they leave
/// only if that transaction commits (the SQL transport's UseCustomSqlTransaction).
/// </summary>
public static class NServiceBusDispatcher
{
    public static async Task SendCommand(ICommand command, SqlTransaction sqlTransaction, ICommandSender sender, CancellationToken cancellationToken)
    {
        if (command == null) throw new ArgumentNullException(nameof(command));
        if (sqlTransaction == null) throw new ArgumentNullException(nameof(sqlTransaction));

        var options = new SendOptions();
        options.UseCustomSqlTransaction(sqlTransaction);

        // A delayed command is unwrapped: the inner command goes out now, carrying the time it is
        // due, and the wrapper itself is never sent.
        if (command is IDelayedCommand delayed)
        {
            DelayedMessageHeaders.Apply(options, delayed.Delay);
            await sender.Send(delayed.Command, options, cancellationToken).ConfigureAwait(false);
            return;
        }

        await sender.Send(command, options, cancellationToken).ConfigureAwait(false);
    }

    public static async Task PublishEvent(IEvent fact, SqlTransaction sqlTransaction, IEventPublisher publisher, CancellationToken cancellationToken)
    {
        if (fact == null) throw new ArgumentNullException(nameof(fact));
        if (sqlTransaction == null) throw new ArgumentNullException(nameof(sqlTransaction));

        var options = new PublishOptions();
        options.UseCustomSqlTransaction(sqlTransaction);
        await publisher.Publish(fact, options, cancellationToken).ConfigureAwait(false);
    }
}

public static class PipelineContextExtensions
{
    /// <summary>
    /// Sends the command from within a handler so that it is processed no earlier than the delay
    /// from now (see <see cref="DelayedMessageHeaders"/>).
    /// </summary>
    public static Task ProcessAfterDelay(this IPipelineContext context, ICommand command, TimeSpan delay)
    {
        var options = new SendOptions();
        DelayedMessageHeaders.Apply(options, delay);
        return context.Send(command, options);
    }
}
