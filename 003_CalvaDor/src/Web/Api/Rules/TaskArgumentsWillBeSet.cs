/*
 * Before a server task is stored, runs the base hook and then copies the resource's arguments onto
 * the task model.
 */
using Octopus.Client.Model;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskArgumentsWillBeSet : PersistenceRule<Core.Model.ServerTasks.ServerTask, TaskResource>
    {
        public override string Description
        {
            get { return "Task arguments will bet set."; }
        }

        protected override void AfterMapBeforeStore(Core.Model.ServerTasks.ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            // The base hook runs first, so the arguments set on the model come from the resource.
            base.AfterMapBeforeStore(model, resource, context);
            model.SetArguments(resource.Arguments);
        }
    }
}
