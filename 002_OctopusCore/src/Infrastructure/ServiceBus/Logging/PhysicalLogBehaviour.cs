/*
 * Runs as an NServiceBus step at the start of incoming physical message processing. It opens a
 * handler activity context and gets the per-message ServiceBusTraceContext, filling it with the
 * endpoint name, header values and dequeue time. It then starts an activity and pushes the trace
 * context as a log enricher around the rest of the pipeline. A failure is recorded on the activity
 * and rethrown, and the end-of-message log and metrics are written in the finally block whether
 * processing succeeds or fails.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using NodaTime;
using NServiceBus.Pipeline;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry.MetricProducers;
using Serilog.Context;

namespace Octopus.Core.Infrastructure.ServiceBus.Logging
{
    public class PhysicalLogBehaviour : Behavior<IIncomingPhysicalMessageContext>
    {
        readonly IClock clock;
        readonly ServiceBusMetricProducer metricProducer;
        readonly string endpointName;

        public PhysicalLogBehaviour(IClock clock, ServiceBusMetricProducer metricProducer, string endpointName)
        {
            this.clock = clock;
            this.metricProducer = metricProducer;
            this.endpointName = endpointName;
        }

        public override async Task Invoke(IIncomingPhysicalMessageContext context, Func<Task> next)
        {
            using var unused = HandlerActivityContext.StartNew();
            // GetOrCreate keeps the instance in the pipeline extensions, so later steps that read
            // the same extensions work on this context rather than a new one.
            var traceContext = context.Extensions.GetOrCreate<ServiceBusTraceContext>();
            traceContext.CaptureEndpointName(endpointName);
            traceContext.CaptureFromIncomingPhysicalContext(context);
            traceContext.CaptureDequeuedTime(clock.GetCurrentInstant().ToDateTimeOffset());
            // Must follow the captures above, because it copies the values just captured into the
            // handler activity context opened at the top of this method.
            traceContext.AddMissingCommonTagsToServiceBusOtelContext();
            var tags = traceContext.GenerateOTelTags();

            using var activity = ServiceBusActivitySource.Source.StartActivity(ActivityKind.Internal, tags: tags, name: "Fetch Service Bus Message");
            using var unused2 = LogContext.Push(traceContext);
            try
            {
                await next();
            }
            catch (Exception exception)
            {
                // Storing the exception makes the finally block log a warning with it instead of
                // an information entry; the exception still propagates to NServiceBus.
                traceContext.CaptureAndHandleError(activity, exception);
                throw;
            }
            finally
            {
                traceContext.RecordMessageEnd(Serilog.Log.Logger, activity, metricProducer);
            }
        }
        public class Registration : RegisterStep
        {
            public Registration(string endpointName) : base(
                nameof(PhysicalLogBehaviour),
                typeof(PhysicalLogBehaviour),
                "Logs details of message right at the start of the pipeline",
                b => new PhysicalLogBehaviour(b.GetRequiredService<IClock>(), b.GetRequiredService<ServiceBusMetricProducer>(), endpointName))
            {
                // Being placed before these named steps means their work, and any failure they
                // raise, happens inside this step's activity, log context and end-of-message
                // record.
                InsertBeforeIfExists("SaveChangesBehaviour");

                // Insert before MessageContextDataCapturingBehavior so PhysicalLogBehaviour initiates the ServiceBusTraceContext.
                InsertBeforeIfExists("MessageContextDataCapturingBehavior");
            }
        }
    }
}
