/*
 * API persistence rule that runs after a task resource is mapped to a server task and before it is
 * stored. It copies the resource's arguments onto the task and stamps it with this node's
 * configured server node name.
 */
using Newtonsoft.Json;
using Octopus.Client.Model;
using Octopus.Core.Model.ServerTasks;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Configuration;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskServerNodeWillBeSetRule : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description { get { return "In a clustered Octpus Server environment, the task will be executed by the Calvador that created the task."; } }
        /// <summary>
        /// Must be assigned before storing, because it is read without a check.
        /// </summary>
        public ICalvaDorStorageConfiguration Configuration { get; set; }

        protected override void AfterMapBeforeStore(ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            base.AfterMapBeforeStore(model, resource, context);
            model.SetArguments(resource.Arguments);
            model.ServerNode = Configuration.ServerNodeName;
        }
    }
}
