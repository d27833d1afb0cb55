/*
 * Builds the lifecycle progression view for one release. It gathers the release's channel and
 * lifecycle, the environments the caller can see, and the tenants that are connected to the
 * project, visible to the caller and accepted by the channel. An evaluator turns these and the
 * release's deployment summaries into per-phase progression. The phase views and the evaluated
 * phases are then walked side by side to produce one resource per phase. Each phase resource lists
 * the newest live deployment in each of its environments and gets a NotStarted, Complete or
 * Current progress value.
 */
using System;
using System.Linq;
using Nancy;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Communications.Lifecycles;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class ReleaseLifecycleProgressionAction : CustomActionWithIdResponder<ReleaseLifecycleProgressionAction>
    {
        private static readonly OctopusJsonRegistration<LifecycleProgressionResource> lifecycleProgressionRegistration = RegisterReturnedResponse<LifecycleProgressionResource>(HttpStatusCode.OK);

        readonly IOctopusRelationalStore store;
        readonly IOctopusRelationalTransaction transaction;
        readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        readonly ILifecycleService lifecycleService;
        readonly IDeploymentSummaryService deploymentSummaryService;
        readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public ReleaseLifecycleProgressionAction(IOctopusRelationalStore store, IOctopusRelationalTransaction transaction, ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.transaction = transaction;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // The release must exist, and its channel is needed only to filter tenants below.
            var release = transaction.LoadRequired<Release>(id);
            var channel = transaction.LoadRequired<Channel>(release.ChannelId);
            var lifecycle = lifecycleService.GetLifecycle(transaction, release);
            // Environments come from a read-only full-table cache and are cut down to those the
            // principal may view. This same list feeds both the evaluator and the phase view, so
            // both see the same environments.
            var environments = store.FullTableCache.ForReadingOnly.Get<DeploymentEnvironment>(transaction)
                .FilterForCanView(singlePartitionPrincipal)
                .ToList();
            // Tenants are filtered in three steps: connected to this release's project, viewable
            // by the principal, and matched by the channel's tenant rules through their tags.
            var tenants = store.FullTableCache.ForReadingOnly.Get<Tenant>(transaction)
                .FilterByConnectedToProject(release.ProjectId)
                .FilterForCanView(singlePartitionPrincipal)
                .Where(tenant => channel.AppliesToTenant(new TenantTagTester(tenant)))
                .ToList();
            var summaries = deploymentSummaryService.GetDeploymentSummaries(transaction, release);
            // The release's unresolved-defect flag is passed to the evaluator along with the
            // summaries, so a release with an open defect can be evaluated differently.
            var lifecycleProgression = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), summaries, environments, lifecycle, tenants, release.ProjectId);
            var toReturn = new LifecycleProgressionResource()
            {
                NextDeployments = lifecycleProgression.NextDeployments,
                NextDeploymentsMinimumRequired = lifecycleProgression.NextDeploymentsMinimumRequired
            };

            // For each environment, only the newest summary by Created is considered. The
            // environment is kept only if that newest summary is Success, Executing or Queued. For
            // example, a Success at 9:00 followed by a Failed at 10:00 drops the environment
            // entirely; there is no fall back to the older success. The result maps each
            // environment id to at most one deployment summary.
            var relevantDeploymentsByEnvironment = summaries.UnrestrictedSummaries
                .GroupBy(d => d.EnvironmentId)
                .Select(g => new { G = g, First = g.OrderByDescending(d => d.Created).First() })
                .Where(a => a.First.TaskState == TaskState.Success || a.First.TaskState == TaskState.Executing || a.First.TaskState == TaskState.Queued)
                .Select(a => new { Env = a.G.Key, Deployment = a.First })
                .ToDictionary(p => p.Env, p => p.Deployment);

            // Zip pairs phase views and evaluated phases by position and stops at the shorter
            // sequence, so both must come in the same phase order.
            foreach (var zip in lifecycle.BuildPhaseView(environments).Zip(lifecycleProgression.Phases, Tuple.Create))
            {
                var phase = zip.Item1;
                var phaseProgression = zip.Item2;

                // The positional pairing is checked by name. A mismatch throws instead of
                // attaching one phase's progress to another phase.
                if (phase.Name != phaseProgression.Name)
                {
                    throw new FailedAssertionException("Zip operation did not match up phase and progress correctly");
                }

                var policy = new PhaseProgressionResource
                {
                    Name = phase.Name,
                    Deployments = transaction.Load<Deployment>(phase.GetAllDeploymentTargets().Where(relevantDeploymentsByEnvironment.ContainsKey)
                                .Select(e => relevantDeploymentsByEnvironment[e].DeploymentId)).Select(deployment => new PhaseDeploymentResource
                    {
                        Deployment = ResourceMapper.ConvertTo<DeploymentResource>(deployment, ResourceMapperMode.Database),
                        Task = ResourceMapper.ConvertTo<TaskResource>(transaction.Load<ServerTask>(deployment.TaskId), ResourceMapperMode.Database)
                    }).ToList(),
                    Progress = PhaseProgress.NotStarted,
                    Blocked = phaseProgression.Blocked,
                    AutomaticDeploymentTargets = phase.AutomaticDeploymentTargets,
                    OptionalDeploymentTargets = phase.OptionalDeploymentTargets,
                    MinimumEnvironmentsBeforePromotion = phase.MinimumEnvironmentsBeforePromotion,
                    IsOptionalPhase = phase.IsOptionalPhase
                };

                policy.Progress = PhaseProgress.NotStarted;
                // The progress entry is found again by name with FirstOrDefault. If two evaluated
                // phases share a name, the first one wins, whatever the zip paired.
                var relevantProgressPhase = lifecycleProgression.Phases.FirstOrDefault(p => p.Name == phase.Name);
                var phaseIsComplete = relevantProgressPhase != null && relevantProgressPhase.Complete;

                if (phaseIsComplete)
                {
                    policy.Progress = PhaseProgress.Complete;
                }

                // An optional phase counts as partly done when it is not complete and at least one
                // of the release's overall next deployments is also among this phase's next
                // deployments.
                var phaseIsPartiallyDone = phase.IsOptionalPhase
                                            && relevantProgressPhase != null
                                            && !relevantProgressPhase.Complete && lifecycleProgression.NextDeployments.Any(relevantProgressPhase.NextDeployments.Contains);

                // Because && binds tighter than ||, a phase becomes Current when it is the
                // evaluator's current phase and not already Complete, or when it is a partly done
                // optional phase. A partly done phase is never complete, so it cannot override
                // Complete.
                if (lifecycleProgression.CurrentPhase == phase.Name && policy.Progress != PhaseProgress.Complete
                    ||
                    phaseIsPartiallyDone)
                {
                    policy.Progress = PhaseProgress.Current;
                }

                // Phases are added in zip order, which is the lifecycle's phase order.
                toReturn.Phases.Add(policy);
            }

            return lifecycleProgressionRegistration.ReturnOctopusJson(this, toReturn);
        }
    }
}
