/*
 * Counts the server tasks that are executing or queued on one server node and returns that count
 * with the node id as a JSON response with status OK. The query runs in one store transaction
 * across all space partitions with full permissions, so tasks from every space are counted.
 */
using System;
using Nancy;
using Nevermore;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class CalvaDorNodeDetailsResponder : CustomActionWithIdResponder<CalvaDorNodeDetailsResponder>
    {
        private readonly IOctopusRelationalStore store;

        public CalvaDorNodeDetailsResponder(IOctopusRelationalStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Callers need the server-nodes view permission to reach this action.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.ServerNodesView;

        protected override IResponseProvider ExecuteRegistered(string serverNodeId)
        {
            using (var transaction = store.BeginTransaction())
            {
                // Task state is matched as text against the two enum names; a node with no
                // matching tasks yields a count of zero.
                var activeTasksCount = transaction.ForSpaceContext(SpacePartitionsDefinition.AllPartitions()).AsUserWithAllPermissions().Query<Core.Model.ServerTasks.ServerTask>()
                    .Where("State", ArraySqlOperand.In, new[] {TaskState.Executing.ToString(), TaskState.Queued.ToString()})
                    .Where("ServerNodeId", UnarySqlOperand.Equal, serverNodeId)
                    .Count();

                return ResourceResponse.ReturnOctopusJson(this,
                    new CalvaDorNodeDetailsResource(
                        serverNodeId,
                        activeTasksCount));
            }
        }

        static readonly OctopusJsonRegistration<CalvaDorNodeDetailsResource> ResourceResponse =
            RegisterReturnedResponse<CalvaDorNodeDetailsResource>(HttpStatusCode.OK);
    }
}
