/*
 * Wraps the processing of each incoming message in the scope returned by the current activity's
 * EmitCopyOfTraceIfDurationExceeds, passing the configured duration as the threshold. The nested
 * registration fixes that threshold and positions the step relative to the logging behaviors.
 */
using System.Diagnostics;
using NServiceBus.Pipeline;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Infrastructure.ServiceBus;

public class EmitCopyOfTraceIfDurationExceedsBehaviour : Behavior<IIncomingLogicalMessageContext>
{
    readonly TimeSpan duration;

    public EmitCopyOfTraceIfDurationExceedsBehaviour(TimeSpan duration)
    {
        this.duration = duration;
    }

    public class Registration : RegisterStep
    {
        public Registration(TimeSpan duration) : base("EmitCopyOfTraceIfDurationExceedsBehaviour",
                                                      typeof(EmitCopyOfTraceIfDurationExceedsBehaviour),
                                                      $"Write a copy of the trace for this handler if the handler runs for more than {duration.TotalSeconds}",
                                                      b => new EmitCopyOfTraceIfDurationExceedsBehaviour(duration))
        {
            // Should be executed before LongRunningMessageHandlerDetectionBehavior, LogicalLogBehaviour
            this.InsertBeforeIfExists("LongRunningMessageHandlerDetectionBehavior");
            this.InsertBeforeIfExists("LogicalLogBehaviour");
            // but after the PhysicalLogBehaviour to collect everything
            this.InsertAfterIfExists("PhysicalLogBehaviour");
        }
    }

    public override async Task Invoke(IIncomingLogicalMessageContext context, Func<Task> next)
    {
        // With no current activity there is no scope. Otherwise it is disposed only after next and
        // every later step have finished, so it spans the rest of the pipeline.
        using var _ = Activity.Current?.EmitCopyOfTraceIfDurationExceeds(duration);
        await next().ConfigureAwait(false);
    }
}
