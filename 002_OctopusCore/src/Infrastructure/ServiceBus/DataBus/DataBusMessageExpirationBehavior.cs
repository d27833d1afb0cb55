/*
 * NServiceBus outgoing pipeline behavior for messages whose runtime type has any public instance
 * property marked with DataBusPropertyAttribute. For those messages it sets a time-to-be-received,
 * both as a delivery constraint and as a header. It always continues the pipeline afterward. The
 * base window comes from an environment variable in minutes and is extended by any delivery delay.
 * Registration builds the behavior through the container, optionally decorates it with hooks, and
 * places it after the step named "ProtectAgainstSendingDelayedCommandsBehaviour" when that step
 * exists.
 */
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using NServiceBus.DelayedDelivery;
using NServiceBus.Performance.TimeToBeReceived;
using NServiceBus.Pipeline;
using NServiceBus.Transport;
using Octopus.ServiceBus.Abstractions;
using Serilog;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Properties;
using Octopus.Time;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public class DataBusMessageExpirationBehavior(Octopus.Time.IClock clock, ILogger logger) : Behavior<IOutgoingLogicalMessageContext>
{
    /// <summary>
    /// Computed once when the type is initialised, so later changes to the variable do not apply to
    /// the running process.
    /// </summary>
    static readonly TimeSpan ExpirationWindow = TimeSpan.FromMinutes(EnvironmentVariables.TryGetOrDefault(MessageExpirationMinutesEnvVarName, DefaultExpirationMinutes));

    // Configurable via environment variable (default 24 hours)
    const string MessageExpirationMinutesEnvVarName = "OCTOPUS__DataBus__MessageExpirationMinutes";
    const int DefaultExpirationMinutes = 1440; // 24 hours

    public class Registration : RegisterStep
    {
        public Registration(EndpointBehaviorHooks? hooks = null)
            : base(
                "DataBusMessageExpirationBehavior",
                typeof(DataBusMessageExpirationBehavior),
                "Sets TTBR on outgoing messages that contain DataBusProperty attributes.",
                b =>
                {
                    // ActivatorUtilities resolves the clock and logger from the builder's service
                    // provider.
                    var behavior = ActivatorUtilities.CreateInstance<DataBusMessageExpirationBehavior>(b.ToServiceProvider());
                    return hooks == null ? behavior : hooks.Decorate<IOutgoingLogicalMessageContext>(behavior);
                })
        {
            InsertAfterIfExists("ProtectAgainstSendingDelayedCommandsBehaviour");
        }
    }

    public override async Task Invoke(IOutgoingLogicalMessageContext context, Func<Task> next)
    {
        var message = context.Message.Instance;

        if (MessageHasDataBusProperties(message))
        {
            var calculatedExpiration = CalculateExpiration(context);
            logger.Debug("Setting time to be received on {Message} to {TimeToBeReceived}", message.GetType().Name, calculatedExpiration);

            // The TTBR value is in the DispatchProperties but there are some transports/case it isn't persisted
            NServiceBus.DeliveryConstraints.DeliveryConstraintContextExtensions.AddDeliveryConstraint(context.Extensions,
                new DiscardIfNotReceivedBefore(calculatedExpiration));
            // The invariant constant format writes 24 hours as "1.00:00:00".
            context.Headers["NServiceBus.TimeToBeReceived"] = calculatedExpiration.ToString(null, CultureInfo.InvariantCulture);
        }

        await next().ConfigureAwait(false);
    }

    static bool MessageHasDataBusProperties(object message)
    {
        // Reflects over the message type on every outgoing message; inherited attribute lookup is
        // turned off.
        return message.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Any(p => p.GetCustomAttributes(typeof(DataBusPropertyAttribute), false).Any());
    }

    TimeSpan CalculateExpiration(IOutgoingLogicalMessageContext context)
    {
        // Messages with delivery delyas/ future sends. Bump
        if (context.Extensions.TryGet<DelayDeliveryWith>(out var delayDeliveryWith))
        {
            // Checked before DoNotDeliverBefore, so if both are present only the delay counts. For
            // example, a 24h window with a 2h delay gives 26h.
            return ExpirationWindow + delayDeliveryWith.Delay;
        }

        if (context.Extensions.TryGet<DoNotDeliverBefore>(out var doNotDeliverBefore))
        {
            // Account for worst case scenario where the message is sent immediately but have to wait until it is able to be delivered
            var timeUntil = TimeUntil(doNotDeliverBefore.At);
            return ExpirationWindow + timeUntil;
        }

        return ExpirationWindow;
    }

    TimeSpan TimeUntil(DateTimeOffset deliverAtOrAfter)
    {
        var timeUntil = deliverAtOrAfter - clock.GetUtcTime();
        // A delivery time already in the past counts as zero, so the result is never shorter than
        // the window.
        return timeUntil < TimeSpan.Zero ? TimeSpan.Zero : timeUntil;
    }
}
