/*
 * Works out which environments should get an automatic deployment next, for a tenant or for
 * untenanted deployments. It picks the relevant deployment summaries, keeps per environment the
 * latest one where a success counts, and builds extended phases from the lifecycle's phase view.
 * It then picks the current phase and returns that phase's automatic targets that have no
 * deployment yet and that the tenant is connected to.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Shared.Util;

namespace CalvaDor.Communications.Lifecycles
{
    public class LifecycleAutomaticPromotionEvaluator : ILifecycleAutomaticPromotionEvaluator
    {
        public ReferenceCollection<DeploymentEnvironmentId> EvaluateNextAutoDeployEnvironmentsForTenant(
            Lifecycle lifecycle, 
            IReadOnlyList<StaticDeploymentEnvironment> environments, 
            IReadOnlyList<DeploymentSummary> deploymentSummaries, 
            Tenant tenant, ProjectId projectId)
        {
            // With a null tenant both sides are null for untenanted deployments, so those are the
            // ones matched.
            var tenantDeployments = deploymentSummaries.Where(d => tenant?.Id == d.TenantId?.Value).ToList();
            // Adds deployments to environments the tenant is not connected to for this project;
            // with a null tenant the comparison with true fails, so every deployment is included.
            var untenantedOrUnconnectedTenantDeployments = deploymentSummaries.Where(d => tenant?.IsConnected(projectId, d.EnvironmentId) != true).ToList();
            var possibleDeployments = tenantDeployments.Concat(untenantedOrUnconnectedTenantDeployments).ToList();

            var deploymentsByEnvironment = GetDeploymentsByEnvironmentWhereMostRecentDeploymentIsSuccessful(possibleDeployments);

            var view = lifecycle.BuildPhaseView(environments);
            // Blocking is passed as false, so no phase is marked Blocked and none starts the
            // ineligible phases.
            var extendedPhaseView = ExtendedPhase.GenerateExtendedPhases(view, false, deploymentsByEnvironment);
            var currentPhase = GetCurrentPhase(extendedPhaseView);
            // Null when the view has no non-optional phase, which yields an empty result.
            if (currentPhase == null)
                return Enumerable.Empty<DeploymentEnvironmentId>().ToReferenceCollection();

            // Uses all candidate deployments, not the filtered map, so an environment with a
            // deployment in any state is left out of the result.
            var possibleEnvironments = GetNextAutoDeployEnvironments(possibleDeployments, currentPhase, tenant, projectId);
            return possibleEnvironments;
        }

        static Dictionary<DeploymentEnvironmentId, DeploymentSummary> GetDeploymentsByEnvironmentWhereMostRecentDeploymentIsSuccessful(
            IReadOnlyList<DeploymentSummary> deployments)
        {
            return deployments
                .GroupBy(d => d.EnvironmentId)
                .Select(g => new { g, mostRecent = g.OrderByDescending(d => d.Created).First() })
                .Where(a =>
                {
                    var mostRecent = a.mostRecent.TaskState == ServerTaskState.Success;
                    if (mostRecent)
                        return true;

                    // A failed, canceled or timed-out latest deployment still keeps the
                    // environment if an earlier one succeeded, and the stored value stays that
                    // latest deployment. Success then Failed keeps the environment; Success then a
                    // latest deployment in any other state drops it.
                    var anySuccessfulAndUnsuccessful = a.mostRecent.TaskState is ServerTaskState.Canceled or ServerTaskState.Failed or ServerTaskState.TimedOut &&
                                                       a.g.Any(d => d.TaskState == ServerTaskState.Success);

                    return anySuccessfulAndUnsuccessful;
                })
                .Select(p => new { Env = p.g.Key, Deployment = p.mostRecent })
                .ToDictionary(p => p.Env, p => p.Deployment);
        }

        /// <summary>
        /// Gets the current phase: among the non-optional phases before any ineligible phases, the first one that is not complete,
        /// or the last of them if all are complete.
        /// </summary>
        static ExtendedPhase GetCurrentPhase(IReadOnlyList<ExtendedPhase> extendedPhaseView)
        {
            // Returns null if no required phase comes before the ineligible ones.
            return extendedPhaseView
                .TakeUntil(phase => phase.StartOfIneligiblePhases)
                .Where(phase => !phase.IsOptionalPhase)
                .TakeUntilIncluding(phase => !phase.PhaseProgression.Complete)
                .LastOrDefault();
        }

        static ReferenceCollection<DeploymentEnvironmentId> GetNextAutoDeployEnvironments(
            IEnumerable<DeploymentSummary> deployments, PhaseViewPhase phase, Tenant tenant, ProjectId projectId)
        {
            var existingEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(deployments.Select(d => d.EnvironmentId));

            return phase
                .AutomaticDeploymentTargets
                .Except(existingEnvironments)
                .Where(environmentId => tenant?.IsConnected(projectId, environmentId) ?? true)
                .ToReferenceCollection();
        }
    }
}
