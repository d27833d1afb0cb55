/*
 * Runs after a machine has been stored and queues a "Health" server task that tests connectivity
 * to that one machine, then wakes the server task queue so the task can be picked up.
 */
using System;
using Newtonsoft.Json.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class RunHealthCheckRule : PersistenceRule<Machine, MachineResource>
    {
        public override string Description => "";

        public IOctopusRelationalTransaction Transaction { get; set; }
        public IBlockingThreadCoordinator BlockingThreadCoordinator { get; set; }
        public ISpacePartition SpacePartition { get; set; }

        protected override void AfterStore(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            // The base behaviour runs first, before the task is created.
            base.AfterStore(model, resource, context);

            // The task belongs to the space that SpacePartition gives for ServerTask and is
            // stamped with the current UTC time.
            var serverTask = new ServerTask(SpacePartition.GetSpaceId<ServerTask>(), "Health", $"Test connectivity to {model.Name}", DateTimeOffset.UtcNow);

            // The arguments are serialized to JSON and hold only this machine's ID.
            serverTask.Arguments = JObject.FromObject(new HealthCheckTaskArguments
            {
                MachineIds =
                {
                    model.Id
                }
            });

            // The insert goes through a view of the transaction that has all permissions.
            Transaction.AsUserWithAllPermissions().Insert(serverTask);
            // Pulsed after the insert so anything waiting on "ServerTaskQueue" is woken once the
            // task exists.
            BlockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
