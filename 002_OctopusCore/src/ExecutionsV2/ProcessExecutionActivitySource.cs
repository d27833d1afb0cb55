/*
 * Creates System.Diagnostics activities for process executions from trace and span ids supplied by
 * the caller or read from message headers, so that spans share known ids instead of generated
 * ones. Every method draws on the one static activity source and passes an explicit
 * ActivityContext as parent, so the ambient Activity.Current never picks the parent. Each method
 * puts Activity.Current back to its value before the call, even though Start makes the new
 * activity current, so callers keep their own ambient activity. The header overload parses the ids
 * and hands off to the id overload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NodaTime;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.OpenTelemetry;
using Octopus.Core.Model.ServerTasks;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2
{
    public class ProcessExecutionActivitySource
    {
        static readonly ActivitySource Source = ExecutionsActivitySources.ProcessExecution;

        public static Activity? StartNewRootActivity(string? traceId, string? spanId, Instant startTime, ProcessExecutionId processExecutionId, ServerTaskId serverTaskId, ExecutionPipeline pipelineUsed)
        {
            // With either id missing no activity is made, and the caller gets null.
            if (traceId == null || spanId == null) return null;
            var currentActivity = Activity.Current;

            var activity = WithoutCurrentActivityContext(() =>
            {
                // Only the trace id comes from the caller here; the span id is set on the next
                // line to spanId. CreateActivity returns null when nothing listens to the source,
                // hence the null-conditional calls.
                var act = Source.CreateActivity("ProcessExecution", ActivityKind.Internal,
                    new ActivityContext(ActivityTraceId.CreateFromString(traceId.AsSpan()), new ActivitySpanId(), ActivityTraceFlags.Recorded));
                act?.SetSpanId(ActivitySpanId.CreateFromString(spanId.AsSpan()));
                // Backdates the start to the recorded instant, not the time of this call.
                act?.SetStartTime(startTime.ToDateTimeUtc());
                act?.SetTag(ActivityTags.ResilientExecutionsProcessExecutionId, processExecutionId);
                act?.SetTag(ActivityTags.ServerTaskId, serverTaskId);
                act?.SetTag(ActivityTags.ResilientExecutionsPipelineUsed, pipelineUsed);
                act?.Start();

                return act;
            });

            // WithoutCurrentActivityContext has already restored the ambient activity; this
            // assignment leaves Activity.Current just as it was before the call.
            Activity.Current = currentActivity;
            return activity;
        }

        /// <summary>
        /// Builds an activity parented on the trace id, parent span id and flags from traceParent,
        /// gives it the caller's span id and start instant, and starts it without the ambient
        /// activity.
        /// </summary>
        public static Activity? StartExecutionActivity(TraceParent traceParent, ActivitySpanId spanId, string name, Instant startTime)
        {
            var activity = WithoutCurrentActivityContext(() =>
            {
                var act = Source.CreateActivity(name, ActivityKind.Internal,
                    new ActivityContext(traceParent.TraceId, traceParent.ParentSpanId, traceParent.TraceFlags));
                act?.SetSpanId(spanId);
                act?.SetStartTime(startTime.ToDateTimeUtc());
                act?.Start();
                return act;
            });

            return activity;
        }

        /// <summary>
        /// Starts an activity under the given trace and parent span, defaulting its name to the
        /// calling member's name. When an ambient activity exists, the two activities are linked
        /// both ways. Activity.Current is then set back to the ambient one, so the caller receives
        /// a started activity that is not current.
        /// </summary>
        public static Activity? StartNewActivityAndLinkToActivityCurrent(ActivityTraceId activityTraceId, ActivitySpanId parentSpanId, [CallerMemberName] string name = "", Instant? startTime = null)
        {
            var previousActivity = Activity.Current;
            var childActivity = Source.CreateActivity(name,
                ActivityKind.Internal, new ActivityContext(activityTraceId, parentSpanId, ActivityTraceFlags.Recorded));
            // Without a start time the activity keeps the start time Start gives it.
            if (startTime.HasValue)
            {
                childActivity?.SetStartTime(startTime.Value.ToDateTimeUtc());
            }

            childActivity?.Start();

            // Links are added only when both an ambient activity exists and the source produced a
            // child.
            if (previousActivity != null && childActivity != null)
            {
                childActivity.AddLink(new ActivityLink(previousActivity.Context));
                previousActivity.AddLink(new ActivityLink(childActivity.Context));
            }

            Activity.Current = previousActivity;
            return childActivity;
        }

        /// <summary>
        /// Reads the ids from the "ProcessExecutionTraceId" and "ProcessExecutionSpanId" headers;
        /// if either is absent it returns null and starts nothing. No start time is passed on.
        /// </summary>
        public static Activity? StartNewActivityAndLinkToActivityCurrent(IReadOnlyDictionary<string, string> messageHeaders, [CallerMemberName] string name = "")
        {
            if (messageHeaders.GetValueOrDefault("ProcessExecutionTraceId") != null
                && messageHeaders.GetValueOrDefault("ProcessExecutionSpanId") != null)
            {
                return StartNewActivityAndLinkToActivityCurrent(
                    ActivityTraceId.CreateFromString(messageHeaders.GetValueOrDefault("ProcessExecutionTraceId")
                        .AsSpan()),
                    ActivitySpanId.CreateFromString(messageHeaders.GetValueOrDefault("ProcessExecutionSpanId")
                        .AsSpan()),
                    name);
            }

            return null;
        }

        /// <summary>
        /// Runs the factory with Activity.Current cleared and restores the previous value
        /// afterwards, so the ambient activity plays no part in creating or starting the new one.
        /// </summary>
        static Activity? WithoutCurrentActivityContext(Func<Activity?> createAndStartActivity)
        {
            var currentActivity = Activity.Current;

            Activity.Current = null;

            var activity = createAndStartActivity();

            Activity.Current = currentActivity;

            return activity;
        }
    }
}
