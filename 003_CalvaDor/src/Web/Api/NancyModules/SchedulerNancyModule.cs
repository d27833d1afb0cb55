/*
 * Registers system-scoped routes for the scheduler. They read its status, stop, start or trigger
 * it, and fetch a named scheduled task's logs. Every route is a GET handled by a CustomAction
 * responder. Only the two log routes also name a resource type.
 */
using Octopus.Core.Resources;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.NancyModules
{

    public class SchedulerNancyModule : OctopusNancyModule
    {
        public SchedulerNancyModule() : base(RouteScoping.System)
        {
            Get["/scheduler"] =
                () => CustomAction<SchedulerGetResponder>()
                    .WithDescription("Returns status of Octopus scheduled tasks.");

            // Stop, start and trigger are all GET requests, and according to their descriptions
            // each one answers HTTP 200 once the change has happened.
            Get["/scheduler/stop"] =
                () => CustomAction<SchedulerStopResponder>()
                    .WithDescription("Returns HTTP OK (200) when the CalvaDor scheduler has been stopped.");

            Get["/scheduler/start"] =
                () => CustomAction<SchedulerStartResponder>()
                    .WithDescription("Returns HTTP OK (200) when the CalvaDor scheduler has been started.");

            Get["/scheduler/trigger"] =
                () => CustomAction<SchedulerTriggerResponder>()
                    .WithDescription("Returns HTTP OK (200) when the CalvaDor scheduler has been triggered.");

            // {name} picks the scheduled task. The raw variant below returns the same
            // ScheduledTaskDetailsResource type, but through a different responder that produces
            // raw text.
            Get["/scheduler/{name}/logs"] =
                () => CustomAction<ScheduledTaskDetailsResource, ScheduledTaskDetailsResponder>()
                    .WithDescription("Get the details of a scheduled task.");

            Get["/scheduler/{name}/logs/raw"] =
                () => CustomAction<ScheduledTaskDetailsResource, ScheduledTaskRawDetailsResponder>()
                    .WithDescription("Get the details of a scheduled task as raw text.");
        }
    }
}
