/*
 * Starts the whole scheduler, or enables one scheduled task when a task query value is given, and
 * answers with a confirmation text. Administrators only.
 */
using Autofac;
using Nancy;
using CalvaDor.Schedules;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SchedulerStartResponder : CustomActionResponder<SchedulerStartResponder>
    {
        private readonly ILifetimeScope scope;

        private static readonly StatusCodeRegistration textResponse = RegisterResponse(HttpStatusCode.OK);

        public SchedulerStartResponder(ILifetimeScope scope)
        {
            this.scope = scope;
        }

        protected override Permission ActionLevelPermission => Permission.AdministerSystem;

        protected override IResponseProvider ExecuteRegistered()
        {
            var scheduler = scope.Resolve<IScheduler>();

            // A null or empty task value starts the entire scheduler. Otherwise only the named
            // task's IsEnabled flag is set, and Start is not called.
            string task = Request.Query.task;
            if (string.IsNullOrEmpty(task))
            {
                scheduler.Start();
                return textResponse.ResponseAsText(this, "The scheduler has been started.");
            }

            // The name is passed to GetTask exactly as given and echoed unchanged in the
            // confirmation message.
            scheduler.GetTask(task).IsEnabled = true;
            return textResponse.ResponseAsText(this, "The scheduled task " + task + " has been started.");
        }
    }
}
