/*
 * Wraps each handler invocation in an NServiceBus pipeline step that records tracing and timing
 * data. It fills the pipeline's ServiceBusTraceContext from the invoke context and starts a
 * "Processing" activity tagged from it. It then records start and completion times around the rest
 * of the pipeline and records any exception before rethrowing it. The nested Registration class
 * places this step after the saga step when that step exists.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;
using NServiceBus;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.OpenTelemetry;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    public class InvokeLogBehaviour : Behavior<IInvokeHandlerContext>
    {
        private readonly IClock clock;

        public InvokeLogBehaviour(IClock clock)
        {
            this.clock = clock;
        }
        
        public override async Task Invoke(IInvokeHandlerContext context, Func<Task> next)
        {
            // GetOrCreate reuses a trace context already held in the context's extensions, or
            // stores a new one there.
            var serviceBusTraceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();
            serviceBusTraceContext.CaptureFromInvokeContext(context);
            
            var serviceBusMessageTags = serviceBusTraceContext.GenerateOTelTags();
            // StartActivity returns null when no listener samples this source, which is why every
            // later use of activity must tolerate null.
            var activity = ServiceBusActivitySource.Source.StartActivity(ActivityKind.Internal, tags: serviceBusMessageTags, name: $"Processing {serviceBusTraceContext.MessageType}");
            try
            {
           
                serviceBusTraceContext.AddMissingCommonTagsToServiceBusOtelContext();

                try
                {
                    // Start is captured just before the next step runs, and completion is captured
                    // in the finally block, so both times exist on success and on failure.
                    serviceBusTraceContext.CaptureStarted(clock.GetCurrentInstant().ToDateTimeOffset());

                    // This is a logging event, so this should be allowed. 
                    #pragma warning disable NServiceBusOpinionatedAnalyzer11
                    await next();
                    #pragma warning restore NServiceBusOpinionatedAnalyzer11
                }
                catch (Exception ex)
                {
                    // A bare throw keeps the original stack and lets later pipeline error handling
                    // still see the exception.
                    serviceBusTraceContext.CaptureAndHandleError(activity, ex);
                    throw;
                }
                finally
                {
                    serviceBusTraceContext.CaptureCompleted(clock.GetCurrentInstant().ToDateTimeOffset());
                }   
            }
            finally
            {
                // The outer finally ends the activity even if the tag or timing calls throw.
                activity?.Dispose();
            }
        }

        public class Registration : RegisterStep
        {
            public Registration() :
                base("InvokeLogBehaviour", // NOSONAR
                    typeof(InvokeLogBehaviour),
                    "Logs details of message right at the end of the pipeline",
                    b => new InvokeLogBehaviour(b.GetRequiredService<IClock>()))
            {
                // When no "InvokeSaga" step is registered, this step gets no ordering constraint.
                InsertAfterIfExists("InvokeSaga");
            }
        }
    }
}
