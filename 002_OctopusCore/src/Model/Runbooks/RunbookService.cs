using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Model.Runbooks
{
    /// <summary>
    /// Resolves which environments a runbook may run in, according to its EnvironmentScope.
    /// </summary>
    public class RunbookService : IRunbookService
    {
        private readonly ILifecycleService lifecycleService;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        
        /// <summary>
        /// Parent environments are left out here, so a Parent is never itself a run target; only
        /// Static and Ephemeral ones are.
        /// </summary>
        private static readonly IList<DeploymentEnvironmentType> DeployableEnvironmentTypes =
            new List<DeploymentEnvironmentType>
            {
                DeploymentEnvironmentType.Ephemeral,
                DeploymentEnvironmentType.Static
            };

        public RunbookService(ILifecycleService lifecycleService,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore)
        {
            this.lifecycleService = lifecycleService;
            this.runbookDocumentStore = runbookDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        }

        /// <summary>
        /// Throws or returns null according to the store's GetAsync when the runbook id is unknown;
        /// no check is made here.
        /// </summary>
        public async Task<IReadOnlyCollection<DeploymentEnvironmentBase>> GetAllEnvironmentsForRunbook(RunbookIdentifier runbookId, CancellationToken cancellationToken)
        {
            var runbook = await this.runbookDocumentStore.GetAsync(runbookId, cancellationToken);
            return await GetAllowedDeploymentEnvironments(runbook, cancellationToken);
        }

        /// <summary>
        ///     Get the environments that are allowed to deploy to.
        ///     This will return any given environments.
        ///     If the runbook is for all environments then it will return all deployable environments.
        ///     For environments that are ephemeral, only will be returned that have with an existing ParentEnvironment, e.g.
        ///     the
        ///     ParentEnvironment hasn't been deleted.
        ///     Static Environments and Ephemeral one that meet the requirements above will be returned.
        ///     The result is sorted by SortOrder and Id.
        /// </summary>
        /// <param name="runbook">The runbook that created.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>All the environments that are allowed for creating a Deployment.</returns>
        public async Task<IReadOnlyCollection<DeploymentEnvironmentBase>> GetAllowedDeploymentEnvironments(Runbook runbook, CancellationToken cancellationToken, bool asUserWithAllPermissions = false)
        {
            // Both stores switch together so that lifecycle lookups and environment queries see
            // the same permission view.
            var environmentStore = asUserWithAllPermissions ? deploymentEnvironmentDocumentStore.AsUserWithAllPermissions() : deploymentEnvironmentDocumentStore;
            var projectsStore = asUserWithAllPermissions ? projectDocumentStore.AsUserWithAllPermissions() : projectDocumentStore;
            
            IReadOnlyCollection<DeploymentEnvironmentBase> environments;
            switch (runbook.EnvironmentScope)
            {
                // With scope All, the runbook's own environment list is ignored and every Static
                // or Ephemeral environment is returned.
                case RunbookEnvironmentScope.All: // get all deployable environments as environment list is empty
                    environments = await environmentStore.WithFullTableCache()
                        .Query()
                        .Where(x => DeployableEnvironmentTypes.Contains(x.Type))
                        .ToListAsync(cancellationToken);
                    break;
                // An empty Environments list yields an empty result here, unlike scope All.
                case RunbookEnvironmentScope.Specified: // get environments for the environmentIds
                    environments = await GetDeployableEnvironmentsForConfiguredEnvironments(environmentStore, runbook.Environments.ToArray(), cancellationToken);
                    break;
                case RunbookEnvironmentScope.FromProjectLifecycles:
                    // Assumes ProjectId has a value; a runbook without one throws on Value when
                    // its scope is FromProjectLifecycles.
                    var project = await projectsStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
                    environments = await this.lifecycleService.GetEnvironmentsForChannelReferencedLifecycles(project, cancellationToken);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("EnvironmentScope");
            }

            // Sorting by Id after SortOrder gives a stable order when SortOrder ties, and it
            // overrides the Name tie-break of the Specified path.
            return environments.OrderBy(o => o.SortOrder).ThenBy(o => o.Id).AsReadOnly();
        }

        /// <summary>
        ///     Returns all Environements for the Environment Id's given.
        ///     If an environment that is ephemeral has no parent then it will not be returned,
        ///     because this won't be deployable.
        /// </summary>
        private async Task<IReadOnlyCollection<DeploymentEnvironmentBase>> GetDeployableEnvironmentsForConfiguredEnvironments(
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
            DeploymentEnvironmentId[] deploymentEnvironmentIds,
            CancellationToken cancellationToken)
        {
            // Ephemeral environments listed by id directly are dropped below; they are returned
            // only through a chosen Parent.
            var rawIds = deploymentEnvironmentIds.Select(x => x.Value).ToList();
            var environments = await environmentStore.WithFullTableCache()
                .Query()
                .Where(x => rawIds.Contains(x.Id)) // Match any environments that the runbook refers to
                .ToListAsync(cancellationToken);

            // Find all the parent enviroment Ids for the environments the runbook refers to
            var parentEnvironmentIds = environments.Where(x => x.Type == DeploymentEnvironmentType.Parent).Select(x => x.Id).ToList();
            // Loads every ephemeral environment and filters by parent in memory, so the cost grows
            // with the total ephemeral count rather than the chosen parents.
            var ephemeralFromParents = (await environmentStore.WithFullTableCache()
                    .Query()
                    .Where(x => x.Type == DeploymentEnvironmentType.Ephemeral) // Match ephemeral environments that are associated with the parent environments
                    .ToListAsync(cancellationToken)).OfType<EphemeralDeploymentEnvironment>()
                .Where(p => parentEnvironmentIds.Contains(p.ParentEnvironmentId))
                .ToList();

            // The valid environments are any statics along with any ephemerals that have the parent environment preset.
            var returnedEnvironments = environments.Where(x => x.Type == DeploymentEnvironmentType.Static).ToList();
            // A Parent contributes its ephemeral children but never itself; an ephemeral whose
            // parent is not chosen is excluded.
            returnedEnvironments.AddRange(ephemeralFromParents);
            return returnedEnvironments.OrderBy(x => x.SortOrder).ThenBy(e => e.Name).ToList();
        }
    }
}
