/*
 * Stops the whole scheduler, or disables one scheduled task when a task query value is given, and
 * answers with a confirmation text. Administrators only.
 */
using Autofac;
using Nancy;
using CalvaDor.Schedules;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SchedulerStopResponder : CustomActionResponder<SchedulerStopResponder>
    {
        private readonly ILifetimeScope scope;
        private static readonly StatusCodeRegistration textResponse = RegisterResponse(HttpStatusCode.OK);

        public SchedulerStopResponder(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            var scheduler = scope.Resolve<IScheduler>();

            // A null or empty task value stops the entire scheduler. Otherwise only the named
            // task's IsEnabled flag is cleared, and Stop is not called.
            string task = Request.Query.task;
            if (string.IsNullOrEmpty(task))
            {
                scheduler.Stop();
                return textResponse.ResponseAsText(this, "The scheduler has been stopped.");
            }

            // The name is passed to GetTask exactly as given and echoed unchanged in the
            // confirmation message.
            scheduler.GetTask(task).IsEnabled = false;
            return textResponse.ResponseAsText(this, "The scheduled task " + task + " has been stopped.");
        }
    }
}
