/*
 * Extension methods that start a tracing activity for a service bus message handler. Each public
 * overload fixes the message-type tag ("Command", "Event" or "SideEffect") from the message's
 * interface and forwards to one private method. That method copies the caller's tags and adds
 * correlation and retry values read from the message headers. A second private method then builds
 * the tag collection and starts an internal activity named after the message's runtime type.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Octopus.Core.Infrastructure.OpenTelemetry;
using NServiceBus;

namespace Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry
{
    public static class ActivitySourceExtensionMethods
    {
        /// <summary>
        /// These strings become the value of the ServiceBusMessageType tag on each activity started
        /// here.
        /// </summary>
        const string Command = "Command";
        const string Event = "Event";
        const string SideEffect = "SideEffect";

        /// <summary>
        /// The handler-method overloads pass no extra tags; the NServiceBus IEvent and the CalvaDor
        /// IEvent overloads both tag the message as "Event".
        /// </summary>
        public static Activity? BeginTracingHandlerMethod(this ActivitySource activitySource, IEvent fact, IMessageHandlerContext context)
        {
            return activitySource.BeginTracingForMessageWithContext(fact, Event, context);
        }

        public static Activity? BeginTracingHandlerMethod(this ActivitySource activitySource, CalvaDor.MessageContracts.IEvent fact, IMessageHandlerContext context)
        {
            return activitySource.BeginTracingForMessageWithContext(fact, Event, context);
        }

        public static Activity? BeginTracingHandlerMethod(this ActivitySource activitySource, Octopus.ServiceBus.Abstractions.ISideEffect sideEffect, IMessageHandlerContext context)
        {
            return activitySource.BeginTracingForMessageWithContext(sideEffect, SideEffect, context);
        }

        /// <summary>
        /// The overload is chosen by the argument's static type, so an argument whose static type
        /// is only object does not compile against these overloads.
        /// </summary>
        public static Activity? BeginTracingForMessageWithContext(this ActivitySource activitySource, IEvent fact, IMessageHandlerContext context, Dictionary<string, object>? additionalTags = null)
        {
            return activitySource.BeginTracingForMessageWithContext(fact, Event, context, additionalTags);
        }

        public static Activity? BeginTracingForMessageWithContext(this ActivitySource activitySource, CalvaDor.MessageContracts.IEvent fact, IMessageHandlerContext context, Dictionary<string, object>? additionalTags = null)
        {
            return activitySource.BeginTracingForMessageWithContext(fact, Event, context, additionalTags);
        }

        public static Activity? BeginTracingForMessageWithContext(this ActivitySource activitySource, ICommand command, IMessageHandlerContext context, Dictionary<string, object>? additionalTags = null)
        {
            return activitySource.BeginTracingForMessageWithContext(command, Command, context, additionalTags);
        }

        public static Activity? BeginTracingForMessageWithContext(this ActivitySource activitySource, Octopus.ServiceBus.Abstractions.ISideEffect sideEffect, IMessageHandlerContext context, Dictionary<string, object>? additionalTags = null)
        {
            return activitySource.BeginTracingForMessageWithContext(sideEffect, SideEffect, context, additionalTags);
        }

        /// <summary>
        /// The caller's dictionary is copied rather than changed, and the two header tags overwrite
        /// any caller entry with the same key.
        /// </summary>
        static Activity? BeginTracingForMessageWithContext(this ActivitySource activitySource, object message, string serviceBusMessageType, IMessageHandlerContext context, Dictionary<string, object>? additionalTags = null)
        {
            var additionalTagsWithNServicebusContextTags = additionalTags == null ? new Dictionary<string, object>() : new Dictionary<string, object>(additionalTags);
            additionalTagsWithNServicebusContextTags[ActivityTags.NServicebusCorrelationId] = GetTagFromNServiceBusMessage(context, "NServiceBus.CorrelationId")!;
            // Retries falls back to "0" when the header is absent, while the correlation id has no
            // fallback.
            additionalTagsWithNServicebusContextTags[ActivityTags.NServicebusRetries] = GetTagFromNServiceBusMessage(context, "NServiceBus.Retries") ?? "0";

            return activitySource.BeginTracingForMessage(message, serviceBusMessageType, additionalTagsWithNServicebusContextTags);
        }

        static Activity? BeginTracingForMessage(this ActivitySource activitySource, object message, string serviceBusMessageType, Dictionary<string, object>? additionalTags = null)
        {
            // The message-type tag is added first, so an additional tag using the same key
            // replaces it.
            var tags = new ActivityTagsCollection { [ActivityTags.ServiceBusMessageType] = serviceBusMessageType };

            foreach (var additionalTag in additionalTags ?? new Dictionary<string, object>())
            {
                tags[additionalTag.Key] = additionalTag.Value;
            }

            // The name comes from the runtime type, so a message of type DeployRelease produces an
            // activity named "HandleDeployRelease".
            var handlerMethodName = "Handle" + message.GetType().Name;
            // Passing a null parentId leaves the parent to the ambient Activity.Current, if one
            // exists; the call returns null when nothing listens to the source.
            return activitySource.StartActivity(handlerMethodName, ActivityKind.Internal, parentId: null, tags: tags);
        }

        /// <summary>
        /// Returns the raw header value, or null when the header is missing.
        /// </summary>
        static string? GetTagFromNServiceBusMessage(IMessageHandlerContext context, string sourceTag)
        {
            if (!context.MessageHeaders.TryGetValue(sourceTag, out var destTag))
            {
                return null;
            }

            return destTag;
        }
    }
}
