/*
 * Handles the "delete-target" message that deployment scripts send, either deleting a deployment
 * target or narrowing its scope. HandleServiceMessage checks the message and the variables and
 * reads the current environment and tenant ids. It then looks up each requested machine name or
 * id, passes the target to ProcessDeleteTarget and runs a health check. ProcessDeleteTarget
 * deletes the whole target when it belongs to a single environment and at most one tenant.
 * Otherwise it removes the current environment and tenant from the target and saves it. Each save
 * or delete is written in one transaction together with an audit event stamped with the space id.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Model.Events;
using Octopus.Core.Spaces;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class DeleteTargetServiceMessageHandler : ServiceMessageHandlerTargetBase, IHandleServiceMessages
    {
        /// <summary>
        /// Supplies the space id for the MachineModified and MachineDeleted events.
        /// </summary>
        private readonly ISpecificSpacePartition spacePartition;

        public DeleteTargetServiceMessageHandler(ILog logger,
            IOctopusRelationalStore store,
            IEventStore eventStore,
            IHealthCheckCore healthCheckCore,
            IHealthCheckService healthCheckService,
            IMachineVariableCollector machineVariableCollector,
            IMachineService machineService,
            ISpecificSpacePartition spacePartition) : base(
            logger,
            store,
            eventStore,
            healthCheckCore,
            healthCheckService,
            machineVariableCollector,
            machineService)
        {
            this.spacePartition = spacePartition;
        }

        public override string ServiceMessageType => "delete-target";

        public void HandleServiceMessage(ScriptOutputAction action, VariableCollection variables, ITaskContext taskContext, ActionCommand command)
        {
            // The environment and tenant ids are read from this dictionary rather than from the
            // raw collection.
            var expanded = variables.ToDictionary();

            LogScriptOutputAction(action, nameof(DeleteTargetServiceMessageHandler));
            ValidateEnvironmentSupportsDynamicInfrastructure(expanded);
            ValidateServiceMessage(action);

            // Both ids come from the deployment's own variables, so the request can only remove
            // the scope that the running deployment uses.
            var environmentId = expanded[SpecialVariables.Environment.Id];
            var tenantId = expanded[SpecialVariables.Deployment.Tenant.Id];

            // The single "machine" property is wrapped in an array so GetStrings can turn it into
            // one or more names or ids, each handled on its own.
            foreach (var machineNameOrId in GetStrings(new[] {action.Properties["machine"]}))
            {
                logger.Info($"Processing delete target request for {machineNameOrId}");
                var machines = GetMachines(new[] {machineNameOrId});

                // A target that can't be found is logged and skipped, so the other requested names
                // or ids are still processed.
                if (machines == null || !machines.Any())
                {
                    logger.Warn($"Target {machineNameOrId} not found, skipping.");
                    continue;
                }

                // Only the first match is acted on when a name or id matches more than one target.
                var machine = machines.First();
                ProcessDeleteTarget(machine, environmentId, tenantId);
                var environmentIds = new[] {environmentId};
                var tenantIds = new[] {tenantId};

                // RunHealthCheck is called whichever path ProcessDeleteTarget took, including when
                // it returned without making a change.
                RunHealthCheck(machine, variables, environmentIds, tenantIds, taskContext, command);
            }
        }

        private void ProcessDeleteTarget(DeploymentTarget machine, string environmentId, string tenantId)
        {
            logger.Verbose($"Found target with id {machine.Id}");

            // A target outside the current environment or tenant is left unchanged.
            if (!MachineIsScopedToEnvironmentOrTenant(machine, environmentId, tenantId))
            {
                return;
            }

            // Example: a target with environments [A] and tenants [T] is deleted. A target with
            // environments [A, B] and tenants [T], processed for A and T, keeps B, loses both A
            // and T, and is then updated.
            if (MachineOnlyHasOneEnvironmentAndTenant(machine))
            {
                RemoveMachine(machine);
                return;
            }

            RemoveEnvironment(machine, environmentId);

            RemoveTenant(machine, tenantId);

            UpdateMachine(machine);

        }

        void UpdateMachine(DeploymentTarget machine)
        {
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "DeleteTargetServiceMessageHandler.UpdateMachine"))
            {
                trn.Update(machine);
                // The event is stored in the same transaction as the update, so the single Commit
                // saves both of them.
                eventStore.Store(trn, Event.Build(EventCategory.MachineModified, spacePartition.GetSpaceId<Event>())
                    .Append("Target ")
                    .AppendReference(machine.Name, machine.Id)
                    .Append(" was updated"), machine);
                trn.Commit();
            }
        }

        private void RemoveTenant(DeploymentTarget machine, string tenantId)
        {
            // The tenant is removed only if the target actually lists it, so a missing tenant id
            // leaves TenantIds as it is.
            if (machine.TenantIds.Any() && machine.TenantIds.Contains(tenantId))
            {
                logger.Info($"Removing tenant {tenantId} from target {machine.Name}({machine.Id})");
                machine.TenantIds.Remove(tenantId);
            }
        }

        private void RemoveEnvironment(DeploymentTarget machine, string environmentId)
        { 
            if(machine.EnvironmentIds.Contains(environmentId))
            {
                logger.Info($"Removing environment {environmentId} from target {machine.Name}({machine.Id})");
                machine.EnvironmentIds.Remove(environmentId);
            }
        }

        private void RemoveMachine(DeploymentTarget machine)
        {
            using (var trn = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Update, "DeleteTargetServiceMessageHandler.RemoveMachine"))
            {
                // The delete and its MachineDeleted event are saved together, and the removal is
                // logged only after the commit.
                trn.Delete(machine);
                eventStore.Store(trn, Event.Build(EventCategory.MachineDeleted, spacePartition.GetSpaceId<Event>())
                    .Append("Target ")
                    .AppendReference(machine.Name, machine.Id)
                    .Append(" was removed"), machine);
                trn.Commit();
                logger.Info($"Removing target {machine.Name} ({machine.Id})");
            }
        }

        private void ValidateServiceMessage(ScriptOutputAction action)
        {
            if (!ContainsPropertyWithValue(action, "machine"))
            {
                // This check runs before the "machine" property is read in HandleServiceMessage.
                ActionNotValid(action, "Machine Id or Name is missing");
            }
        }

        private bool MachineOnlyHasOneEnvironmentAndTenant(DeploymentTarget machine)
        {
            // "<= 1" means a target with no tenants at all still counts as having a single scope.
            return machine.EnvironmentIds.Count == 1 && machine.TenantIds.Count <= 1;
        }
    }
}
