/*
 * Builds the lifecycle progression for one release. It loads the release with its channel, project
 * and lifecycle, every environment, and the project's tenants that the channel applies to, then
 * passes these to the lifecycle progression evaluator to get per-phase completion, blocking, the
 * current phase and the next deployments. It walks the lifecycle's phase views in step with the
 * evaluator's phases. For each phase it attaches the newest relevant deployment per environment
 * with its server task resource and marks the phase Pending, Complete or Current. A lifecycle that
 * is not a concrete Lifecycle yields an empty progression.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments.Mapping;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Resources.Phases;

namespace Octopus.Core.Features.Releases
{
    /// <summary>
    /// Mediator request handler; its state is only the readonly dependencies injected through the
    /// constructor, so one instance holds no data between requests.
    /// </summary>
    public class GetReleaseProgressionRequestHandler : IHandleRequest<GetReleaseProgressionRequest, GetReleaseProgressionResponse>
    {
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly ILifecycleService lifecycleService;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        private readonly TagTesterFactory tagTesterFactory;
        private readonly IReadOnlyDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
        private readonly IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore;
        /// <summary>
        /// Turns a loaded server task into the task resource returned beside each phase deployment.
        /// </summary>
        private readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        private readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore;

        private readonly IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore;

        public GetReleaseProgressionRequestHandler(IOctopusQueryExecutor queryExecutor,
            ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
            ILifecycleService lifecycleService,
            IDeploymentSummaryService deploymentSummaryService,
            TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<Model.Projects.Release, ReleaseId> releaseDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Model.Environments.StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Model.Tenants.Tenant, string> tenantDocumentStore,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<Model.ServerTasks.ServerTask, string> serverTaskDocumentStore)
        {
            this.queryExecutor = queryExecutor;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.tagTesterFactory = tagTesterFactory;
            this.releaseDocumentStore = releaseDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
        }

        /// <summary>
        /// Every load is awaited one after another, and the response is assembled from the
        /// evaluator's result plus per-phase deployment lookups.
        /// </summary>
        public async Task<GetReleaseProgressionResponse> Handle(GetReleaseProgressionRequest request, CancellationToken cancellationToken)
        {
            var release = await releaseDocumentStore.GetAsync(request.ReleaseId, cancellationToken);
            var channel = await channelDocumentStore.GetAsync(release.ChannelId.Value, cancellationToken);
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);
            var lifecycle = await lifecycleService.GetLifecycleBase(release, cancellationToken);
            // All environments are read from the full-table cache, not just those in the
            // lifecycle; the same list feeds both the evaluator and BuildPhaseView so the two
            // agree.
            var environments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
            var projectId = project.Id.ToProjectId();
            var tenants = await tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken);
            // Keeps only tenants the channel's tenant tag rules accept, by mapping each tenant and
            // testing it with a tag tester built from that mapping.
            var tenantsForChannel = tenants
                .Where(tenant => channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant))))
                .ToList();

            // Fetched before the lifecycle type check, so the summaries are loaded even when the
            // early empty response is returned.
            var unrestrictedSummaries = await deploymentSummaryService.GetDeploymentSummaries(queryExecutor, release, cancellationToken);

            // Any other lifecycle base type gets a resource with no phases, no next deployments
            // and no minimum-required list.
            if (!(lifecycle is Lifecycle lifecycle2))
            {
                return new GetReleaseProgressionResponse(new LifecycleProgressionResource());
            }

            // The evaluator gets whether the release has an unresolved defect, the summaries, the
            // environments, the lifecycle and the channel's tenants; its Phases, CurrentPhase and
            // NextDeployments drive every status decision below.
            var progress = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(),
                unrestrictedSummaries,
                environments,
                lifecycle2,
                tenantsForChannel,
                project.Id.ToProjectId());

            var result = new LifecycleProgressionResource
            {
                NextDeployments = progress.NextDeployments,
                NextDeploymentsMinimumRequired = progress.NextDeploymentsMinimumRequired
            };

            // Groups summaries by environment and looks only at the newest one per environment by
            // Created; the environment is kept only if that newest deployment succeeded, is
            // executing or is queued. Example: Dev has a success at 10:00 and a failure at 11:00,
            // so the newest is the failure and Dev is left out even though an older success
            // exists. Grouping makes the dictionary keys unique.
            var relevantDeploymentsByEnvironment = unrestrictedSummaries.UnrestrictedSummaries
                                                                   .GroupBy(d => d.EnvironmentId)
                                                                   .Select(g => new { g, first = g.OrderByDescending(d => d.Created).First() })
                                                                   .Where(a => a.first.TaskState == ServerTaskState.Success
                                                                               || a.first.TaskState == ServerTaskState.Executing
                                                                               || a.first.TaskState.IsQueued())
                                                                   .Select(a => new
                                                                   {
                                                                       Env = a.g.Key,
                                                                       Deployment = a.first
                                                                   })
                                                                   .ToDictionary(p => p.Env, p => p.Deployment);

            // Zip pairs phase views with evaluator phases by position; if the counts differ, the
            // surplus items on the longer side are dropped silently.
            var phaseViews = lifecycle2.BuildPhaseView(environments);
            foreach (var pair in phaseViews.Zip(progress.Phases, Tuple.Create))
            {
                // Because pairing is positional, a name mismatch means the two lists are out of
                // order, so the handler throws instead of reporting the wrong status.
                var (phase, progression) = pair;
                if (phase.Name != progression.Name)
                {
                    throw new DomainException("Zip operation did not match up phase and progress correctly");
                }

                // Environments in the phase that have no relevant deployment in the dictionary are
                // skipped, so a phase with none yields an empty id list.
                var deploymentIds = phase.GetAllDeploymentTargets()
                                         .Where(relevantDeploymentsByEnvironment.ContainsKey)
                                         .Select(e => relevantDeploymentsByEnvironment[e].DeploymentId)
                                         .ToList();

                // Only the deployments this call returns are turned into phase deployments, in the
                // order it returns them.
                var deployments = await deploymentDocumentStore.TryGetManyAsync(deploymentIds, cancellationToken);
                var phaseDeployments = new List<PhaseDeploymentResource>();
                foreach (var deployment in deployments)
                {
                    // One server task load per deployment, awaited in sequence, so the cost grows
                    // with the number of relevant deployments in the phase.
                    var serverTask = await serverTaskDocumentStore.GetAsync(deployment.TaskId, cancellationToken);
                    var dep = new PhaseDeploymentResource
                    {
                        Deployment = deployment.ToDeploymentResource(),
                        Task = await taskResourceFromServerTaskCreator.Create(serverTask, cancellationToken)
                    };
                    phaseDeployments.Add(dep);
                }

                // Static phase data comes from the phase view and Blocked comes from the
                // evaluator; Progress starts as Pending and is refined below.
                var phaseResource = new PhaseProgressionResource
                {
                    Id = phase.Id,
                    Name = phase.Name,
                    Deployments = phaseDeployments,
                    Progress = PhaseProgress.Pending,
                    Blocked = progression.Blocked,
                    AutomaticDeploymentTargets = phase.AutomaticDeploymentTargets,
                    OptionalDeploymentTargets = phase.OptionalDeploymentTargets,
                    MinimumEnvironmentsBeforePromotion = phase.MinimumEnvironmentsBeforePromotion,
                    IsOptionalPhase = phase.IsOptionalPhase,
                    IsPriorityPhase = phase.IsPriorityPhase
                };

                phaseResource.Progress = PhaseProgress.Pending;
                // Found again by name; given the check above, this is the paired progression
                // unless two phases share a name, in which case the first one wins.
                var currentPhaseProgression = progress.Phases.FirstOrDefault(p => p.Name == phase.Name);
                if (currentPhaseProgression is { Complete: true })
                {
                    phaseResource.Progress = PhaseProgress.Complete;
                }

                // optional phases with unfinished deployments should show as current until they are complete
                var showingAsCurrentDueToOptionalPhaseWithOutstandingDeployments = phase.IsOptionalPhase
                                                                                   // The optional phase has started (so it appears as current even if deployment to all environments have been deployed)
                                                                                   && currentPhaseProgression != null
                                                                                   // The optional phase is not complete
                                                                                   && !currentPhaseProgression.Complete
                                                                                   // There is an outstanding deployment
                                                                                   && progress.NextDeployments.Any(currentPhaseProgression.NextDeployments.Contains);

                // A phase is Current when the evaluator names it current and it is not complete,
                // or when the optional-phase rule holds. Since that rule also needs the phase to
                // be incomplete, a Complete phase is never turned back to Current.
                if ((progress.CurrentPhase == phase.Name && phaseResource.Progress != PhaseProgress.Complete)
                    || showingAsCurrentDueToOptionalPhaseWithOutstandingDeployments)
                {
                    phaseResource.Progress = PhaseProgress.Current;
                }

                // Phases are appended in phase-view order, which is the order the caller sees.
                result.Phases.Add(phaseResource);
            }

            return new GetReleaseProgressionResponse(result);
        }
    }
}
