/*
 * Tags a finished activity with force_sample when the resilient-executions toggle is on and the
 * activity belongs to resilient-execution work. For most checks, a matching ancestor is enough.
 * The checks cover process execution, the task queue, NServiceBus messaging, Deploy or RunbookRun
 * tasks, and requests to paths ending in /api/tasks.
 */
using System.Diagnostics;
using System.Linq;
using Octopus.Core.ExecutionsV2;
using Octopus.Diagnostics.OpenTelemetry;
using OpenTelemetry;

namespace CalvaDor.Infrastructure.OpenTelemetry;

public class ForceSampleResilientPipelineActivitiesProcessor : BaseProcessor<Activity>
{
    private readonly ResilientExecutionsForceSampleFeatureToggle resilientExecutionsForceSampleFeatureToggle;

    public ForceSampleResilientPipelineActivitiesProcessor(ResilientExecutionsForceSampleFeatureToggle resilientExecutionsForceSampleFeatureToggle)
    {
        this.resilientExecutionsForceSampleFeatureToggle = resilientExecutionsForceSampleFeatureToggle;
    }
    
    public override void OnEnd(Activity data)
    {
        // Checked first so that, with the toggle off, no ancestor walk happens for any activity.
        if(!resilientExecutionsForceSampleFeatureToggle.IsEnabled) return;

        if (IsActivityOfInterestToResilientExecutions(data))
            data.SetTag("force_sample", true);
    }

    static bool IsActivityOfInterestToResilientExecutions(Activity activity)
    {
        return IsProcessExecutionActivity(activity)
               || IsTaskQueueActivity(activity)
               || IsNServiceBusActivity(activity)
               || IsExecutionTask(activity)
               || IsRepresentativeApiRequest(activity);
    }

    static bool IsProcessExecutionActivity(Activity activity)
    {
        // Only the activity's own source is checked here, not its ancestors.
        return activity.Source.Name == "Octopus.ProcessExecution";
    }

    static bool IsExecutionTask(Activity activity)
    {
        // Example: an activity under an Octopus.Tasks span tagged octopus.task.name = Deploy
        // matches. A task with any other name, or a tag that is not a string, does not match.
        return activity.SelfAndAncestors().Any(a => a is
        {
            Source.Name: "Octopus.Tasks",
        } && a.GetTagItem("octopus.task.name") is string taskName && ExecutionTaskNames.Contains(taskName));
    }

    static bool IsNServiceBusActivity(Activity activity)
    {
        // Only these three NServiceBus.Core display names count; other spans from that source in
        // the chain do not.
        return activity.SelfAndAncestors().Any(a => a is
        {
            Source.Name: "NServiceBus.Core",
            DisplayName: "process message" or "send message" or "publish event"
        });
    }

    static bool IsTaskQueueActivity(Activity activity)
    {
        return activity.SelfAndAncestors().Any(a => a is
        {
            Source.Name: "Octopus.TaskQueue"
        });
    }

    static bool IsRepresentativeApiRequest(Activity activity)
    {
        // A url.path of /api/tasks matches and /api/tasks/123 does not; a missing tag gives null,
        // which the == true comparison turns into false.
        return activity.SelfAndAncestors().Any(a => a is
        {
            Source.Name: "Microsoft.AspNetCore"
        } && a.GetTagItem("url.path")?.ToString()?.EndsWith("/api/tasks") == true);
    }

    static readonly string[] ExecutionTaskNames = ["Deploy", "RunbookRun"];
}
