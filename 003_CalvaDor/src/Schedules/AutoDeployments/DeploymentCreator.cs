/*
 * Turns an auto-deploy item into a queued deployment. CreateDeployment picks one of two paths
 * depending on whether the item already names a deployment. With none, it builds a new deployment
 * from the item's release, environment, tenant and machines, records an audit event and commits.
 * With one, it narrows the item's machines to those whose roles the deployment uses, rewrites the
 * deployment's manifest variable snapshot for them and re-queues the existing server task. Both
 * paths validate the schedule and licence before writing, commit one transaction, then pulse the
 * server task queue so the task is picked up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy.Extensions;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Data;
using Octopus.Core.DomainEvents;
using Octopus.Core.Exceptions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using CalvaDor.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Mapping;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using Octopus.Data;
using Octopus.Diagnostics;
using Octopus.Shared.Extensions;
using Octopus.Shared.Util;
using Octopus.Time;
using EnumerableExtensions = Octopus.Core.Extensions.EnumerableExtensions;
using AutoDeployEventType = Octopus.Core.DomainEvents.Events.AutoDeployEventType;

namespace CalvaDor.Schedules.AutoDeployments
{
    public class DeploymentCreator : IDeploymentCreator
    {
        private readonly ILog log;
        private readonly IResourceMapper resourceMapper;
        private readonly IEventStore eventStore;
        private readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly ILifecycleService lifecycleService;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        private readonly ILicenseChecker licenseChecker;
        private readonly IDeploymentFactory deploymentFactory;
        private readonly IBlockingThreadCoordinator blockingThreadCoordinator;
        private readonly IClock clock;
        private readonly IOctopusRelationalStore store;
        private readonly IDomainEventService domainEventService;
        private readonly IDeploymentTargetFinder machineFinder;
        private readonly IMachineVariableCollector machineVariableCollector;

        /// <summary>
        /// Variables cleared from a re-queued deployment's manifest before machine-specific values
        /// are written back, so selections, exclusions and error text from the earlier run do not
        /// carry over.
        /// </summary>
        private readonly string[] variablesToRemove = {
            SpecialVariables.Deployment.SpecificMachines,
            SpecialVariables.Deployment.AutomaticallyExcludedMachines,
            SpecialVariables.Deployment.ExcludedMachines,
            SpecialVariables.Deployment.DeployToDisabledMachines,
            SpecialVariables.Deployment.Error,
            SpecialVariables.Deployment.ErrorDetail
        };

        public DeploymentCreator(
            ILog log,
            IEventStore eventStore,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
            ILifecycleService lifecycleService,
            IDeploymentSummaryService deploymentSummaryService,
            ILicenseChecker licenseChecker,
            IDeploymentFactory deploymentFactory,
            IBlockingThreadCoordinator blockingThreadCoordinator,
            IClock clock,
            IOctopusRelationalStore store,
            IDomainEventService domainEventService,
            IDeploymentTargetFinder machineFinder,
            IMachineVariableCollector machineVariableCollector,
            IResourceMapper resourceMapper
        )
        {
            this.log = log;
            this.eventStore = eventStore;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.licenseChecker = licenseChecker;
            this.deploymentFactory = deploymentFactory;
            this.blockingThreadCoordinator = blockingThreadCoordinator;
            this.clock = clock;
            this.store = store;
            this.domainEventService = domainEventService;
            this.machineFinder = machineFinder;
            this.machineVariableCollector = machineVariableCollector;
            this.resourceMapper = resourceMapper;
        }

        public void CreateDeployment(AutoDeployItem autoDeployItem)
        {
            // No deployment id means there is nothing to re-run, so a new deployment is created;
            // the created event is raised only if that path returns without throwing. The re-queue
            // path raises its own created or not-created events.
            if (autoDeployItem.DeploymentId == null)
            {
                CreateNewDeploymentFromReleaseOverrideAndCommit(autoDeployItem);
                domainEventService.RaiseAutoDeployEvent(AutoDeployEventType.AutoDeployDeploymentCreated, autoDeployItem,
                    null);
                return;
            }

            RequeueExistingDeployment(autoDeployItem);
        }

        private void CreateNewDeploymentFromReleaseOverrideAndCommit(AutoDeployItem autoDeployItem)
        {
            // Environment and release are required; the tenant may be null for an untenanted
            // deployment.
            if (string.IsNullOrEmpty(autoDeployItem.Key.EnvironmentId) || string.IsNullOrEmpty(autoDeployItem.ReleaseId))
                throw new Exception("Missing necessary parameters for an AutoDeployRelease.");

            // Each target is cast to Machine to read its Id; these ids limit the new deployment to
            // the item's machines.
            var specificMachineIds =
                autoDeployItem.Machines.Select(autoDeployMachine => ((Machine) autoDeployMachine.DeploymentTarget).Id)
                    .ToReferenceCollection();

            var deploymentResource = new DeploymentResource
            {
                EnvironmentId = autoDeployItem.Key.EnvironmentId,
                ReleaseId = autoDeployItem.ReleaseId,
                TenantId = autoDeployItem.Key.TenantId,
                SpecificMachineIds = new ReferenceCollection(specificMachineIds)
            };

            // One named transaction holds every write below, so nothing is persisted unless Commit
            // is reached.
            using (var transaction = store.BeginTransaction(name: $"{nameof(DeploymentCreator)}.{nameof(CreateNewDeploymentFromReleaseOverrideAndCommit)}"))
            {
                var tenantId = deploymentResource.TenantId;
                var release = transaction.LoadRequired<Release>(autoDeployItem.ReleaseId);
                var project = transaction.LoadRequired<Project>(release.ProjectId);
                // Validates the resource's schedule and yields the queue time. An invalid schedule
                // throws with the validation message before anything is written.
                if (!DeploymentCreateAction.ConfirmScheduleValidation(this.clock, deploymentResource,
                    out var scheduledDeploymentNotSupported,
                    out var queueTime,
                    out var scheduleValidationMessage))
                {
                    throw new Exception(scheduleValidationMessage);
                }

                // When no licence checker is present the check is skipped; a licence that should
                // prevent key activities aborts the deployment with its compliance summary.
                if (licenseChecker != null)
                {
                    var check = licenseChecker.CheckCurrentLicense();
                    if (check.KeyActivitiesShouldBePrevented)
                        throw new Exception(check.GetComplianceSummaryMessage(true));
                }

                // Maps the resource onto a fresh Deployment, which the factory completes for the
                // system user at the validated queue time.
                var deployment = resourceMapper.ApplyToNew<Deployment>(deploymentResource);

                var createdDeployment = deploymentFactory.CreateDeployment(
                    transaction,
                    deployment,
                    User.SystemUser,
                    queueTime,
                    null,
                    lifecycleProgressionEvaluator,
                    lifecycleService,
                    deploymentSummaryService,
                    null,
                    (id, n) =>
                    {
                        if (deploymentResource.FormValues != null && deploymentResource.FormValues.ContainsKey(id))
                            return deploymentResource.FormValues[id];

                        return null;
                    });

                // Derives the environment label from the deployment name, e.g. "Deploy to
                // Production" becomes "Production".
                var envName = deployment.Name.Replace("Deploy to ", "");
                // The event reads e.g. "Deployed <project> release <version> to <environment>", or
                // "Scheduled to deploy ... at <time>" when the out flag from validation is true.
                // It is linked to the tenant and the deployment.
                eventStore.Store(transaction.AsSystemRunner(), Event.Build(EventCategory.General, createdDeployment.SpaceId)
                        .Append(scheduledDeploymentNotSupported ? "Scheduled to deploy " : "Deployed ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" to ")
                        .AppendReference(envName, deployment.EnvironmentId)
                        .Append(scheduledDeploymentNotSupported ? " at " + queueTime.NormalFormatDateAndTimeWithTimeZone() : "")
                        .AlsoRelatesTo(tenantId)
                        .AlsoRelatesTo(deployment.Id),
                    deployment);

                // The pulse comes after Commit, so the queue is woken only once the new rows are
                // written.
                transaction.Commit();
                blockingThreadCoordinator.Pulse("ServerTaskQueue");

                // Names of the item's machines that are enabled, read from the cache after commit
                // for the log line only; disabled machines are left out of the list even though
                // their ids stay on the deployment.
                var machines = store.FullTableCache.ForReadingOnly.Get<DeploymentTarget>(transaction)
                    .FilterByEnabled()
                    .FilterByIds(specificMachineIds)
                    .Select(t => ((Machine)t).Name)
                    .ToCsv();

                log.Info(
                    $"Auto-deploy has created a new deployment '{createdDeployment.Name}' to the following machines: {machines}");
            }
        }

        private void RequeueExistingDeployment(AutoDeployItem autoDeployItem)
        {
            using (var transaction = store.BeginTransaction(name: $"{nameof(DeploymentCreator)}.{nameof(RequeueExistingDeployment)}"))
            {
                var deployment = transaction.Load<Deployment>(autoDeployItem.DeploymentId);
                var possibleMachines = autoDeployItem.Machines;
                
                // An item with no machines, or with none that the deployment's roles use, throws
                // AutoDeployFoundNoMachinesException before any write.
                if (possibleMachines.None())
                    throw new AutoDeployFoundNoMachinesException();
                
                // Keeps each target once by Id, and only targets with at least one role in the
                // deployment's roles. For example, a machine tagged web and db stays when the
                // deployment involves web.
                var targetRoles = deployment.GetRolesInvolvedInDeployment(transaction);
                var valid = possibleMachines.Select(possibleMachine => possibleMachine.DeploymentTarget)
                    .DistinctBy(m => m.Id)
                    .Where(m => m.Roles.Overlaps(targetRoles)).ToList();

                if (valid.None())
                    throw new AutoDeployFoundNoMachinesException();

                // The variable rewrite happens in this transaction, so it is persisted only if the
                // re-queue below commits. Errors from the rewrite propagate to the caller, unlike
                // errors from the re-queue.
                deployment = UpdateDeploymentAndManifestVariablesForMachines(transaction, deployment, valid);

                // A failure while re-queuing is not rethrown. It is reported as an
                // AutoDeployDeploymentNotCreated event carrying the exception message, and the
                // transaction is disposed without commit.
                try
                {
                    RequeueDeploymentTaskAndCommit(transaction, deployment, valid);
                    domainEventService.RaiseAutoDeployEvent(AutoDeployEventType.AutoDeployDeploymentCreated, autoDeployItem,
                        null);
                }
                catch (Exception e)
                {
                    domainEventService.RaiseAutoDeployEvent(AutoDeployEventType.AutoDeployDeploymentNotCreated, autoDeployItem,
                        e.Message);
                }
            }
        }

        private void RequeueDeploymentTaskAndCommit(IOctopusRelationalTransaction transaction, Deployment deployment, IReadOnlyList<DeploymentTarget> machines )
        {
            // Rebuilds a resource from the stored deployment, sensitive values included, so the
            // same schedule validation used for new deployments can produce a fresh queue time.
            var resource = resourceMapper.ConvertTo<DeploymentResource>(deployment, ResourceMapperMode.ReadSensitive);
            if (!DeploymentCreateAction.ConfirmScheduleValidation(this.clock, resource,
                out var scheduledDeploymentNotSupported,
                out var queueTime,
                out var scheduleValidationMessage))
            {
                throw new Exception(scheduleValidationMessage);
            }
            
            if (licenseChecker != null)
            {
                var check = licenseChecker.CheckCurrentLicense();
                if (check.KeyActivitiesShouldBePrevented)
                    throw new Exception(check.GetComplianceSummaryMessage(true));
            }

            // The expiry is derived from the new queue time, with no explicit expiry passed in.
            var queueTimeExpiry = DeploymentFactory.GetQueueTimeExpiry(queueTime, null, this.clock);

            // The existing task is reset rather than replaced. Its description lists the machine
            // names, its state goes back to Queued with the new times, and ServerNodeId is cleared
            // so the task is no longer tied to the node that ran it before.
            var task = transaction.LoadRequired<ServerTask>(deployment.TaskId);
            var machineNames = string.Join(", ", machines.Select(x => x.Name));
            var taskAdditionalDescription = "(auto-deploy to " + machineNames + ")";
            task.AdditionalDescription = taskAdditionalDescription;
            task.State = TaskState.Queued;
            task.QueueTime = queueTime;
            task.QueueTimeExpiry = queueTimeExpiry;
            task.ServerNodeId = null;
            transaction.Update(task);
            
            var project = transaction.Load<Project>(deployment.ProjectId);
            var release = transaction.Load<Release>(deployment.ReleaseId);
            log.Info($"Auto-deploy has re-queued deployment '{deployment.Name}' of {project.Name} {release.Version} to the following machines: {machineNames}");

            // The audit event joins the same transaction, so the task update, the manifest
            // variables and the event are committed together; the queue is pulsed afterwards.
            CreateDeploymentQueuedEvent(deployment, queueTime, transaction);
            transaction.Commit();

            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }

        private Deployment UpdateDeploymentAndManifestVariablesForMachines(IRelationalTransaction transaction, Deployment deployment, IReadOnlyList<DeploymentTarget> machines )
        {
            // The manifest is the deployment's variable snapshot; without it the deployment cannot
            // be re-run, so this throws.
            var manifestVariables = transaction.Load<VariableSet>(deployment.ManifestVariableSetId);
            if (manifestVariables == null)
                throw new Exception($"The deployment {deployment.Name} cannot continue because the variable snapshot associated with it has been deleted. This can happen if the deployment was imported from a different Calvador.");

            // Stale entries are removed first, so the Adds below start with no existing entry for
            // those names. SpecificMachines then gets the chosen machine ids and
            // DeployToDisabledMachines gets "True".
            RemoveVariablesFromManifest(manifestVariables);
            
            manifestVariables.Variables.Add(SpecialVariables.Deployment.SpecificMachines,
                machines.Select(x => x.Id).ToArray());
            
            manifestVariables.Variables.Add(SpecialVariables.Deployment.DeployToDisabledMachines,
                bool.TrueString);

            // Machine-level, role-grouped and environment-scoped machine variables are recomputed
            // for the chosen machines and merged with AddOrReplace, which overwrites same-named
            // values from the earlier snapshot.
            var machineVariables = machineVariableCollector.CollectMachines(machines);
            var machineByRoleVariables = machineVariableCollector.CollectMachineByRoleVariables(machines);
            var machineScopedVariables = machineVariableCollector.CollectMachineScopedVariables(machines, deployment.EnvironmentId);

            manifestVariables.Variables.AddOrReplace(machineVariables);
            manifestVariables.Variables.AddOrReplaceRange(machineByRoleVariables.ToList());
            manifestVariables.Variables.AddOrReplaceRange(machineScopedVariables.ToList());

            transaction.Update(manifestVariables);
            
            // Returns the same instance it was given; only the variable set is updated.
            return deployment;
        }

        void RemoveVariablesFromManifest(VariableSet manifestVariables)
        {
            // Drops every variable whose name is in variablesToRemove, whatever its scope, because
            // the predicate looks only at the name.
            manifestVariables.Variables.RemoveWhere(v => variablesToRemove.Contains(v.Name));
        }

        private void CreateDeploymentQueuedEvent(Deployment deployment, DateTimeOffset queueTime, IOctopusRelationalTransaction transaction)
        {
            var project = transaction.LoadRequired<Project>(deployment.ProjectId);
            var release = transaction.LoadRequired<Release>(deployment.ReleaseId);
            var environment = transaction.LoadRequired<DeploymentEnvironment>(deployment.EnvironmentId);
            // Builds e.g. "Automatically deployed <project> release <version> to <environment> for
            // <tenant> at <time>"; the tenant part is added only for tenanted deployments.
            var queuedEventBuilder = Event.Build(EventCategory.General, deployment.SpaceId)
                .Append("Automatically deployed ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id)
                .Append(" to ")
                .AppendReference(environment.Name, deployment.EnvironmentId)
                .AlsoRelatesTo(deployment.TenantId);

            if (deployment.TenantId != null)
            {
                var tenant = transaction.Load<Tenant>(deployment.TenantId);
                queuedEventBuilder = queuedEventBuilder.Append(" for ")
                    .AppendReference(tenant.Name, tenant.Id);
            }

            queuedEventBuilder
                .Append(" at " + queueTime.NormalFormatDateAndTimeWithTimeZone());
            queuedEventBuilder.AlsoRelatesTo(deployment.Id);
            // The event is stored in the caller's transaction and not committed here; the caller
            // commits it.
            eventStore.Store(transaction, queuedEventBuilder, deployment);
        }
    }
}
