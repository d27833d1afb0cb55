/*
 * Handles the "delete-target" script service message, which names one or more deployment targets
 * by id or name. For each target it finds, it acts within the deployment's environment and tenant.
 * A target bound only to that environment and tenant is deleted outright. A target with other
 * environments or tenants loses just this environment and tenant and is saved. After either path a
 * health check runs for the target. Each storage change happens in its own unit of work, which
 * also publishes a deleted or modified event. The combined result lists every target that was
 * processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Model.Machines.DeploymentTargets.Licensing;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ServiceMessages;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch.ServiceMessageHandlers
{
    public class DeleteDeploymentTargetMessageOrchestrator : DeploymentTargetServiceMessageOrchestratorBase, IActionCommandServiceMessageOrchestrator
    {
        public IReadOnlyCollection<string> SupportedMessageNames { get; } = new[] { "delete-target" };

        public DeleteDeploymentTargetMessageOrchestrator(
            IHealthCheckCore healthCheckCore,
            IMachineService machineService,
            IMachineVariableCollector machineVariableCollector,
            ITaskLogFactory taskLogFactory,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            ITaskLogStack taskLogStack,
            IMachineHealthProviderFactory healthProviderFactory) : base(
            healthCheckCore,
            machineService,
            machineVariableCollector,
            taskLogFactory,
            unitOfWorkExecutor,
            taskLogStack,
            healthProviderFactory)
        {
        }

        public async Task<ScriptOutputActionProcessResult> Execute(
            ScriptOutputAction action,
            VariableCollection targetManifestVariables,
            UserId deployedByUserId,
            DeploymentConnectivityPolicy executionConnectivityPolicy,
            string manifestVariableSetId,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Every lookup below reads from this dictionary, built once from the target manifest
            // variables.
            var variableDictionary = targetManifestVariables.ToDictionary();
            LogScriptOutputAction(action, nameof(DeleteDeploymentTargetMessageOrchestrator), taskLog);

            // This check runs before the message itself is validated.
            await ValidateEnvironmentSupportsDynamicInfrastructure(variableDictionary, cancellationToken);

            var serviceMessageValidationResult = ValidateServiceMessage(action);

            if (!serviceMessageValidationResult.IsValid)
            {
                // The message is valid only when it has a non-empty "machine" property.
                ServiceMessageHandlerExtensionMethods.ActionNotValid(action.Name, serviceMessageValidationResult.Messages);
            }

            var environmentId = variableDictionary[SpecialVariables.Environment.Id].ToDeploymentEnvironmentId();
            var tenantId = variableDictionary[SpecialVariables.Deployment.Tenant.Id].ToTenantId(); // This could be null

            var scriptActionProcessResult = new ScriptOutputActionProcessResult();
            // The "machine" property can yield several ids or names, and each is handled on its
            // own, so one missing target does not stop the rest.
            var deleteIdsOrNames = action.GetStrings("machine");

            foreach (var machineIdOrName in deleteIdsOrNames)
            {
                taskLog.Info($"Processing delete target request for {machineIdOrName}");

                // The lookup matches on either id or name and takes the first match, in its own
                // short unit of work.
                var machine =
                    await UnitOfWorkExecutor.Execute(
                        async (IOctopusQueryExecutor queryExecutor, CancellationToken ct) =>
                            await queryExecutor.Query<DeploymentTarget>().FilterByIdOrName(machineIdOrName)
                                .FirstOrDefaultAsync(ct), cancellationToken);

                if (machine is null)
                {
                    taskLog.Warn($"Target {machineIdOrName} not found, skipping.");
                    continue;
                }

                // Removal is finished before the health check, so the check sees the target's
                // reduced scope or its deletion.
                await RemoveEnvironmentAndTenant(machine);

                // This is a one-element array even when there is no tenant, in which case the
                // single element is null.
                var tenantIds = new[] { tenantId?.Value };
                scriptActionProcessResult.Add(await RunHealthCheck(
                    machine, targetManifestVariables,
                    new[] { environmentId.Value },
                    tenantIds,
                    taskLog,
                    executionConnectivityPolicy,
                    manifestVariableSetId,
                    new HealthResultCollator(),
                    cancellationToken));

                scriptActionProcessResult.TargetIdsRemoved.Add(machine.Id);

                // This local function captures environmentId, tenantId, deployedByUserId, taskLog
                // and the cancellation token from the enclosing method; its parameter hides the
                // loop variable of the same name.
                async Task RemoveEnvironmentAndTenant(DeploymentTarget machine)
                {
                    taskLog.Verbose($"Found target with id {machine.Id}");

                    // Targets outside the deployment's environment, or tenanted for other tenants
                    // only, are left unchanged here.
                    if (MachineIsScopedToEnvironmentOrTenant(machine, environmentId, tenantId))
                    {
                        // For example, envs [E1] and tenants [T1] with E1/T1 leads to deletion.
                        // Envs [E1, E2] with no tenants keeps the target and drops only E1.
                        if (MachineOnlyHasOneEnvironmentAndTenant(machine))
                        {
                            await RemoveMachine(machine, taskLog, cancellationToken);
                        }
                        else
                        {
                            RemoveEnvironment(machine, environmentId, taskLog);
                            RemoveTenant(machine, tenantId, taskLog);

                            await UpdateMachine(machine, deployedByUserId, cancellationToken);
                        }
                    }
                }
            }

            return scriptActionProcessResult;
        }

        /// <summary>
        /// The document update and the MachineModifiedDomainEvent are committed together in one
        /// unit of work.
        /// </summary>
        async Task UpdateMachine(DeploymentTarget machine, UserId performedBy, CancellationToken cancellationToken)
        {
            await UnitOfWorkExecutor.Execute(async (IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, IDomainEventBroker domainEventBroker, CancellationToken ct) =>
            {
                await deploymentTargetDocumentStore.Update(machine, ct);
                await domainEventBroker.Publish(new MachineModifiedDomainEvent(machine), cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// Only the given tenant is removed and the others stay; when the target has no tenants,
        /// nothing changes.
        /// </summary>
        static void RemoveTenant(DeploymentTarget machine, TenantId tenantId, ITaskLog taskLog)
        {
            if (machine.TenantIds.Any() && machine.TenantIds.Contains(tenantId))
            {
                taskLog.Info($"Removing tenant {tenantId} from target {machine.Name}({machine.Id})");
                machine.ChangeTenantIds(machine.TenantIds.Except(new[] { tenantId }).ToList());
            }
        }

        /// <summary>
        /// The environment list is rebuilt without this one id, and the target is changed only in
        /// memory until UpdateMachine saves it.
        /// </summary>
        static void RemoveEnvironment(DeploymentTarget machine, DeploymentEnvironmentId environmentId,
            ITaskLog taskLog)
        {
            if (machine.EnvironmentIds.Contains(environmentId))
            {
                taskLog.Info($"Removing environment {environmentId} from target {machine.Name}({machine.Id})");
                machine.ChangeEnvironmentIds(machine.EnvironmentIds.Except(new[] { environmentId }).ToList());
            }
        }

        /// <summary>
        /// The resource for the deleted event is built from the in-memory target after the store
        /// removal, and it is published in the same unit of work with the deletion reason Script.
        /// </summary>
        async Task RemoveMachine(DeploymentTarget target, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await UnitOfWorkExecutor.Execute(async (IDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, ICreateMachineResourceFromDeploymentTarget resourceCreator, IMediator mediator, CancellationToken ct) =>
            {
                await deploymentTargetDocumentStore.Remove(target, ct, true);
                var deploymentTargetResource = await resourceCreator.Create(target, ct);
                var machineDeletedEvent = new DeploymentTargetDeletedEvent(deploymentTargetResource,
                    DeploymentTargetDeletionReason.Script);
                await mediator.Publish(machineDeletedEvent, ct);
            }, cancellationToken);

            taskLog.Info($"Removing target {target.Name} ({target.Id})");
        }

        /// <summary>
        /// Both conditions must hold. The environment has to be present, and the target must either
        /// be untenanted or include the tenant. For example, tenants [T2] with tenantId T1 gives
        /// false.
        /// </summary>
        static bool MachineIsScopedToEnvironmentOrTenant(DeploymentTarget machine, DeploymentEnvironmentId environmentId,
            TenantId tenantId)
        {
            var environment = machine.EnvironmentIds.Contains(environmentId);
            var tenant = !machine.TenantIds.Any() || machine.TenantIds.Contains(tenantId);

            return environment && tenant;
        }

        /// <summary>
        /// This counts only, and relies on the scoping check having already placed the lone
        /// environment, and any lone tenant, within the deployment's scope.
        /// </summary>
        static bool MachineOnlyHasOneEnvironmentAndTenant(DeploymentTarget machine)
        {
            return machine.EnvironmentIds.Count == 1 && machine.TenantIds.Count <= 1;
        }

        static ServiceMessageValidationResult ValidateServiceMessage(ScriptOutputAction action)
        {
            if (action.ContainsPropertyWithValue("machine"))
            {
                return ServiceMessageValidationResult.Valid;
            }

            return ServiceMessageValidationResult.Invalid(new[] { "Machine Id or Name is missing" });
        }
    }
}
