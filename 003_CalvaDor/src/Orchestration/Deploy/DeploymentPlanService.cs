/*
 * Builds, saves and finishes the in-memory plan that drives one deployment, using the relational
 * store for every read and write. CreateOrResumePlan loads the deployment and its related records,
 * wraps any saved state in a DeploymentPlan and initializes it. Persist writes the plan's state
 * back, together with the manifest variables and the project's used packages. Cleanup clears that
 * state, records which machines were deployed to, and drops a matching auto-deploy override. Each
 * call opens its own transaction.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.Tags;
using Octopus.Shared;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Deploy
{
    public class DeploymentPlanService : IDeploymentPlanService
    {
        private readonly IRelationalStore store;

        public DeploymentPlanService(IRelationalStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Reads only, and this transaction is never committed. A deployment with a saved
        /// StateObject resumes from it; otherwise the plan starts from a fresh DeploymentState.
        /// </summary>
        public DeploymentPlan CreateOrResumePlan(string deploymentId, ITaskContext taskContext, LogContext taskLogContext)
        {
            using (var t = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(DeploymentPlanService)}.{nameof(CreateOrResumePlan)}"))
            {
                var deployment = t.LoadRequired<Deployment>(deploymentId);
                var process = t.LoadRequired<DeploymentProcess>(deployment.DeploymentProcessId);
                var release = t.LoadRequired<Release>(deployment.ReleaseId);
                // Uses Load rather than LoadRequired so that a missing snapshot can be reported
                // below with a clearer message than a failed lookup.
                var manifestVariableSet = t.Load<VariableSet>(deployment.ManifestVariableSetId);
                var project = t.LoadRequired<Project>(deployment.ProjectId);
                // For an untenanted deployment, tenant stays null. The tag tester then receives
                // null, and the manifest receives an empty tag collection.
                var tenant = string.IsNullOrEmpty(deployment.TenantId) ? null : t.LoadRequired<Tenant>(deployment.TenantId);

                if (manifestVariableSet == null)
                {
                    throw new ControlledFailureException("This deployment cannot continue because the variable snapshot associated with it has been deleted. This can happen if the deployment was imported from a different Calvador.");
                }

                var tenantTester = new TenantTagTester(tenant);

                var manifest = new DeploymentManifest(manifestVariableSet, deployment.ProjectId, deployment.EnvironmentId, release.ChannelId, deployment.TenantId, tenant?.TenantTags ?? new ReferenceCollection(), taskContext);

                var state = deployment.StateObject ?? new DeploymentState();

                var plan = new DeploymentPlan(deployment, process, state, manifest, project, tenantTester, taskLogContext, taskContext);

                // The plan is initialized before it is handed to the caller.
                plan.Initialize();

                return plan;
            }
        }

        public void Persist(DeploymentPlan plan)
        {
            using (var t = store.BeginTransaction(RetriableOperation.Select | RetriableOperation.Update | RetriableOperation.Delete, $"{nameof(DeploymentPlanService)}.{nameof(Persist)}"))
            {
                var deployment = t.LoadRequired<Deployment>(plan.Deployment.Id);
                var project = t.Load<Project>(plan.Deployment.ProjectId);

                // The plan's live state replaces whatever was stored, so a later
                // CreateOrResumePlan resumes from this point.
                deployment.StateObject = plan.State;

                // Only distinct package ids from the acquired packages are added to the project.
                foreach (var packageId in plan.State.AcquiredPackages.GetUniqueAcquiredPackageIds())
                {
                    project.UsedPackages.Add(packageId);
                }

                // All three updates go out in one commit, so the state, manifest variables and
                // used packages are saved together.
                t.Update(deployment);
                t.Update(plan.Manifest.ManifestVariableSet);
                t.Update(project);
                t.Commit();
            }
        }

        public void Cleanup(DeploymentPlan plan)
        {
            // Clear the deployment state
            Deployment deployment;

            // Cleanup uses two separate transactions. This first one commits on its own, so the
            // cleared state and the deployed-to machines stay saved even if the auto-deploy step
            // below fails.
            using (var t = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(DeploymentPlanService)}.{nameof(Cleanup)}"))
            {
                deployment = t.LoadRequired<Deployment>(plan.Deployment.Id);
                deployment.StateObject = null;
                // The machine lists come from the stored manifest snapshot, not from the plan in
                // memory.
                var manifestVariables = t.Load<VariableSet>(deployment.ManifestVariableSetId).Variables.ToDictionary();
                var criteria = new MachineCriteria()
                    .LimitByIncludedMachines(manifestVariables.GetStrings(SpecialVariables.Deployment.Machines), ExistingItemsOptions.Discard)
                    .LimitByIncludedMachinesUnlessEmpty(manifestVariables.GetStrings(SpecialVariables.Deployment.SpecificMachines), ExistingItemsOptions.Reactivate)
                    .LimitByExcludedMachinesUnlessEmpty(manifestVariables.GetStrings(SpecialVariables.Deployment.ExcludedMachines))
                    .LimitByExcludedMachinesUnlessEmpty(manifestVariables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines));

                // This is the included machines minus the excluded ones. For example, included
                // {M1, M2, M3} with excluded {M2} gives {M1, M3}, which AddRangeUnique then merges
                // into the ids already recorded.
                var machinesDeployedTo = criteria.IncludedMachines.Except(criteria.ExcludedMachines).ToList();
                deployment.DeployedToMachineIds.AddRangeUnique(machinesDeployedTo);

                t.Update(deployment);
                t.Commit();
            }

            // Update the project auto deploy release override by removing a successful deployment
            using (var t = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(DeploymentPlanService)}.{nameof(Cleanup)} (Autodeploy)"))
            {
                // Reuses the deployment loaded and committed in the first transaction.
                var project = t.LoadRequired<Project>(deployment.ProjectId);

                // An override matches only when its environment, tenant and release all equal the
                // deployment's. Only the first match is removed.
                var autoDeployOverride = project.AutoDeployReleaseOverrides.FirstOrDefault(x =>
                    x.EnvironmentId == deployment.EnvironmentId &&
                    x.TenantId == deployment.TenantId &&
                    x.ReleaseId == deployment.ReleaseId);

                // Nothing is committed when no override matches.
                if (autoDeployOverride != null)
                {
                    project.AutoDeployReleaseOverrides.Remove(autoDeployOverride);

                    t.Update(project);
                    t.Commit();
                }
            }
        }
    }
}
