using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Serilog.Context;
using NServiceBus;
using NServiceBus.Pipeline;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.OpenTelemetry;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    /// <summary>
    /// Opens the outer "Dequeued" span for each incoming logical message and pushes trace data into
    /// the Serilog log context.
    /// </summary>
    public class LogicalLogBehaviour : Behavior<IIncomingLogicalMessageContext>
    {
        public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
        {
            var serviceBusTraceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();
            serviceBusTraceContext.CaptureFromIncomingLogicalContext(context);
            // Domain data is read from the message body before tags are generated, so it appears
            // in the span tags.
            serviceBusTraceContext.CaptureResilientExecutionsDomainData(context.Message.Instance);

            var serviceBusMessageTags = serviceBusTraceContext.GenerateOTelTags();

            // We effectively end up with two 'traces' per transaction. The first being the consuming trace which begins
            // when the message is dequeued, The second being the 'Reply' or 'Send' that happens as a side effect of an event.
            // This is because NServiceBus does not propagate the parent span information correctly, so it is not possible
            // to track an event and its side effects in the same trace.
            var activity = ServiceBusActivitySource.Source.StartActivity(ActivityKind.Internal, tags: serviceBusMessageTags, name: $"Dequeued {serviceBusTraceContext.MessageType}");
            try
            {
                // Common tags are added once the activity exists so they attach to it.
                serviceBusTraceContext.AddMissingCommonTagsToServiceBusOtelContext();

                // Everything logged downstream, including by handlers, carries this message's
                // context until the using block ends.
                using (LogContext.Push(serviceBusTraceContext))
                {
                    
                    // Any event that might been dispatched at this point will not yet have been stamped with the
                    // CorrelationId for the current event, so telemetry consumers will not see events that might
                    // have been raised as side effects of the current event. 
                    // See https://docs.particular.net/nservicebus/sagas/outgoing-events
                    // This is a logging event, so this should be allowed. 
                    #pragma warning disable NServiceBusOpinionatedAnalyzer11
                    await next();
                    #pragma warning restore NServiceBusOpinionatedAnalyzer11
                }
            }
            finally
            {
                activity?.Dispose();
            }
        }

        public class Registration : RegisterStep
        {
            /// <summary>
            /// With no hooks the plain behaviour is used; otherwise hooks can wrap it.
            /// </summary>
            public Registration(EndpointBehaviorHooks? hooks = null) :
                base("LogicalLogBehaviour", // NOSONAR
                    typeof(LogicalLogBehaviour),
                    "Logs details of message right at the start of the pipeline",
                    b =>
                    {
                        var baseBehavior = new LogicalLogBehaviour();

                        if (hooks is null) return baseBehavior;

                        var decorated = hooks.Decorate<IIncomingLogicalMessageContext>(baseBehavior);
                        return decorated;
                    })
            {
                // It sits before the unit-of-work commit so logging and the span cover the commit
                // as well.
                InsertBeforeIfExists("UnitOfWorkCommitingBehaviour");
            }
        }
    }
}
