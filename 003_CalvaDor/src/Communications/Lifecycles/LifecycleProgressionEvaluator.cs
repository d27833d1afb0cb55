/*
 * Works out how far a release has moved through its lifecycle from its deployment history. It
 * finds the current phase, the environments the release may go to next, the environments allowed
 * for each tenant, and the retention policy that applies. EvaluateInternal builds an extended
 * phase view from the latest successful deployment per environment and walks the allowed phases in
 * list order. On each pass, every tenant's TenantEnvironmentStatus gathers allowed environments
 * and a CanProceedToNextPhase flag that later phases read. Environments that already have a
 * successful deployment are then added to the allowed set whatever their phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Shared.Util;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Communications.Lifecycles;

public class LifecycleProgressionEvaluator : ILifecycleProgressionEvaluator
{
    /// <summary>
    /// Counts only deployments in the Success state per environment, so an environment with only
    /// failed or running deployments has no entry.
    /// </summary>
    class DeploymentsByEnvironment
    {
        readonly Dictionary<DeploymentEnvironmentId, int> environmentSuccessfulDeployments;

        public DeploymentsByEnvironment(IEnumerable<DeploymentSummary> deployments)
        {
            environmentSuccessfulDeployments = deployments.Where(x => x.TaskState == ServerTaskState.Success)
                .GroupBy(x => x.EnvironmentId)
                .ToDictionary(x => x.Key, g => g.Count());
        }

        public bool WasSuccessfulOn(DeploymentEnvironmentId environmentId)
        {
            // Any key present comes from a non-empty group, so its count is at least one.
            return environmentSuccessfulDeployments.TryGetValue(environmentId, out var successfulDeployments) && successfulDeployments > 0;
        }
    }

    /// <summary>
    /// Deployments with a null TenantId are dropped, so untenanted history never counts toward any
    /// tenant.
    /// </summary>
    class DeploymentsByEnvironmentByTenant
    {
        readonly Dictionary<TenantId, DeploymentsByEnvironment> tenantEnvironmentDeployments;

        public DeploymentsByEnvironmentByTenant(IEnumerable<DeploymentSummary> deployments)
        {
            tenantEnvironmentDeployments = deployments
                .Where(x => x.TenantId != null)
                .GroupBy(x => x.TenantId)
                .ToDictionary(x => x.Key,t => new DeploymentsByEnvironment(t));
        }

        /// <summary>
        /// Returns null for a null tenant or a tenant with no deployments, and callers must treat
        /// that as zero successes.
        /// </summary>
        public DeploymentsByEnvironment For(TenantId tenantId)
        {
            if (tenantId != null && tenantEnvironmentDeployments.TryGetValue(tenantId, out var deploymentsByEnvironment))
            {
                return deploymentsByEnvironment;
            }

            return null;
        }
    }

    /// <summary>
    /// Passes no tenants and a null project, so AllowedTenantEnvironments comes back empty.
    /// </summary>
    public LifecycleProgression Evaluate(bool releaseHasUnresolvedDefect, IUnrestrictedDeploymentSummaries deployments, IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments, Lifecycle lifecycle)
    {
        return EvaluateInternal(releaseHasUnresolvedDefect, deployments, allEnvironments, lifecycle, new List<Tenant>(), null);
    }

    /// <summary>
    /// Stops before the first ineligible phase, skips optional phases, and returns the first
    /// incomplete required phase, or the last required one if all are complete. Example: required A
    /// complete, optional B, required C incomplete gives C.
    /// </summary>
    ExtendedPhase GetCurrentPhase(IReadOnlyList<ExtendedPhase> extendedPhaseView, bool deploymentBlocked)
    {
        return extendedPhaseView
            .TakeUntil(phase => phase.StartOfIneligiblePhases)
            .Where(phase => !phase.IsOptionalPhase)
            .TakeUntilIncluding(phase => !phase.PhaseProgression.Complete)
            .LastOrDefault();
    }

    /// <summary>
    /// Takes phases before the first ineligible phase up to and including the first incomplete
    /// required one, removes blocked ones, then appends phases that have had any deployment, even
    /// ineligible ones. Union keeps the first list's order.
    /// </summary>
    IReadOnlyList<ExtendedPhase> GetAllowedEnvironmentsSoFar(IReadOnlyList<ExtendedPhase> extendedPhaseView)
    {
        var phasesUpToTheFirstRequiredValidPhaseBeforeIneligibles = extendedPhaseView
            .TakeUntil(phase => phase.StartOfIneligiblePhases)
            .TakeUntilIncluding(phase => !phase.IsOptionalPhase && !phase.PhaseProgression.Complete)
            .Where(phase => !phase.PhaseProgression.Blocked);

        var ineligiblePhases = extendedPhaseView
            .Where(phase => phase.HasHadAnyDeployments);

        return phasesUpToTheFirstRequiredValidPhaseBeforeIneligibles.Union(ineligiblePhases).ToList();
    }

    public LifecycleProgression Evaluate(bool releaseHasUnresolvedDefect, IUnrestrictedDeploymentSummaries deployments, IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments, Lifecycle lifecycle, IReadOnlyCollection<Tenant> tenants, ProjectId projectId)
    {
        return EvaluateInternal(releaseHasUnresolvedDefect, deployments, allEnvironments, lifecycle, tenants, projectId);
    }

    /// <summary>
    /// Callers pass releaseHasUnresolvedDefect as deploymentBlocked.
    /// </summary>
    LifecycleProgression EvaluateInternal(bool deploymentBlocked, IUnrestrictedDeploymentSummaries deployments, IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments, Lifecycle lifecycle, IReadOnlyCollection<Tenant> tenants, ProjectId projectId)
    {
        var latestSuccessfulDeploymentPerEnv = GetLatestSuccessfulDeploymentByEnvironment(deployments);

        var extendedPhaseView = ExtendedPhase.GenerateExtendedPhases(lifecycle.BuildPhaseView(allEnvironments), deploymentBlocked, latestSuccessfulDeploymentPerEnv);

        // An empty phase view returns a default progression before the optional-phase check runs.
        if (extendedPhaseView.Count == 0)
        {
            return new LifecycleProgression();
        }

        // Throws when the lifecycle fails the validator, which checks that not every phase is
        // optional.
        if (!NotAllPhasesAreOptionalValidator.Validate(lifecycle, out var message)) throw new FailedAssertionException(message);

        var eligibleTenantEnvironments = GetRelevantTenants(tenants, projectId);
        var tenantDeploymentCounts = new DeploymentsByEnvironmentByTenant(deployments.UnrestrictedSummaries);
        var allowedEnvs = GetAllowedEnvironmentsSoFar(extendedPhaseView);

        // Tenant flags carry over between iterations, so a tenant stopped by an earlier phase gets
        // nothing from later ones.
        foreach (var phaseToUpdate in allowedEnvs)
        {
            UpdateAllowedTenantEnvironments(phaseToUpdate, tenantDeploymentCounts, eligibleTenantEnvironments, phaseToUpdate.GetAllDeploymentTargets(), deploymentBlocked, phaseToUpdate.IsFirstNonOptionalPhase);
        }

        var currentPhase = GetCurrentPhase(extendedPhaseView, deploymentBlocked);

        if (currentPhase == null)
        {
            throw new FailedAssertionException("Could not determine current phase");
        }

        // Uses the last phase that has started; with no such phase, or one without a policy, the
        // lifecycle's own policy applies.
        var releaseRetentionPhase = extendedPhaseView.LastOrDefault(phase => phase.PhaseProgression.HasStarted);
        var releaseRetentionPolicy = releaseRetentionPhase?.ReleaseRetentionPolicy ?? lifecycle.ReleaseRetentionPolicy;

        var progression = new LifecycleProgression
        {
            Frozen = deploymentBlocked,
            Phases = extendedPhaseView.Select(phase => phase.PhaseProgression).ToList(),
            CurrentPhase = currentPhase.Name,
            ReleaseRetentionPhase = releaseRetentionPhase?.Name ?? currentPhase.Name,
            ReleaseRetentionPeriod = releaseRetentionPolicy,
            NextDeployments = GetNextDeployments(extendedPhaseView.Select(phase => phase.PhaseProgression).ToList(), currentPhase?.PhaseProgression.NextDeployments),
            NextDeploymentsMinimumRequired = currentPhase?.PhaseProgression?.NextDeploymentsMinimumRequired ?? 0
        };

        progression.AllowedTenantEnvironments = eligibleTenantEnvironments.ToDictionary(ti => ti.TenantId, ti => ti.AllowedEnvironments);

        // Collects the deployment targets of every allowed phase.
        progression.AllowedEnvironments = allowedEnvs.Aggregate(new ReferenceCollection<DeploymentEnvironmentId>(), (collection, phase) =>
        {
            collection.AddRange(phase.GetAllDeploymentTargets());
            return collection;
        });

        var deploymentsByEnvironment = GetDeploymentsByEnvironmentWhereAnyDeploymentHasBeenSuccessful(deployments);

        // Keeps environments that already have a successful deployment allowed, even when their
        // phase is not in allowedEnvs.
        progression.AllowedEnvironments.AddRange(GetEnvironmentsThatHaveAlreadyBeenDeployedTo(deploymentsByEnvironment));

        return progression;
    }

    /// <summary>
    /// A phase's NextDeployments are added when it is unblocked and either it is complete, the
    /// previous phase is complete, it is the first phase and optional, or the previous phase was
    /// optional and already contributed an environment. The current phase's next deployments are
    /// appended at the end. Example: optional P1 with next {Dev}, then required P2 with next
    /// {Test}, gives Dev from P1 and then Test from P2.
    /// </summary>
    static ReferenceCollection<DeploymentEnvironmentId> GetNextDeployments(IEnumerable<PhaseProgression> phases, ReferenceCollection<DeploymentEnvironmentId> currentPhaseNextDeployments)
    {
        var nextDeployments = new ReferenceCollection<DeploymentEnvironmentId>();
        PhaseProgression previousPhase = null;

        foreach (var phase in phases)
        {
            var hasNextDeployments = phase.NextDeployments.Any();
            var previousPhaseComplete = previousPhase != null && previousPhase.Complete;
            var isOptionalPhaseWithNextDeploymentsAlreadyAdded = previousPhase != null && previousPhase.IsOptional && previousPhase.NextDeployments.Any(nextDeployments.Contains);
            var isUnstartedOptionalPhase = previousPhase == null && phase.IsOptional;

            if (hasNextDeployments && !phase.Blocked)
            {
                if (previousPhaseComplete || phase.Complete || isOptionalPhaseWithNextDeploymentsAlreadyAdded || isUnstartedOptionalPhase)
                {
                    nextDeployments.AddRange(phase.NextDeployments);
                }
            }

            previousPhase = phase;
        }

        nextDeployments.AddRange(currentPhaseNextDeployments ?? new ReferenceCollection<DeploymentEnvironmentId>());
        return nextDeployments;
    }

    /// <summary>
    /// Builds one status per tenant, holding the environments the tenant has connected for the
    /// project.
    /// </summary>
    static List<TenantEnvironmentStatus> GetRelevantTenants(IReadOnlyCollection<Tenant> tenants, ProjectId projectId)
    {
        return tenants
            .Select(tenant => new TenantEnvironmentStatus(tenant.Id.ToTenantId(), tenant.GetConnectedEnvironmentIds(projectId).ToReferenceCollection())).ToList();
    }

    /// <summary>
    /// For each tenant still able to proceed, the phase's targets are narrowed to the tenant's
    /// mapped environments. These are added as allowed when this is the first non-optional phase,
    /// when there is no unresolved defect, or when any of them has succeeded. If the phase minimum
    /// is met, the tenant keeps proceeding. Otherwise, if not every mapped environment succeeded,
    /// the tenant may proceed only when the phase is optional. Example: mapped {A,B}, success on A
    /// only, minimum 0, required phase gives 1≠2, so the tenant stops. With a minimum of 1, it
    /// proceeds.
    /// </summary>
    static void UpdateAllowedTenantEnvironments(PhaseViewPhase phase,
        DeploymentsByEnvironmentByTenant deploymentCounts,
        IReadOnlyCollection<TenantEnvironmentStatus> tenantEnvironmentBuilder,
        ReferenceCollection<DeploymentEnvironmentId> allTargetEnvironments,
        bool releaseHasUnresolvedDefect,
        bool isFirstPhase)
    {
        foreach (var tenantEnvironment in tenantEnvironmentBuilder)
        {
            if (!tenantEnvironment.CanProceedToNextPhase)
            {
                continue;
            }

            // A tenant mapped to none of this phase's environments is skipped with its flag
            // unchanged.
            var mappedEnvironments = tenantEnvironment.MappedEnvironments.Intersect(allTargetEnvironments).ToList();

            if (!mappedEnvironments.Any())
            {
                continue;
            }

            var tenantDeployments = deploymentCounts.For(tenantEnvironment.TenantId);

            // A tenant with no tenanted deployments counts zero successes.
            var successfulDeploymentsCount = tenantDeployments != null ? mappedEnvironments.Count(x => tenantDeployments.WasSuccessfulOn(x)) : 0;

            // With an unresolved defect, only environments where the tenant already has a success
            // stay allowed beyond the first non-optional phase.
            if (isFirstPhase || releaseHasUnresolvedDefect == false || successfulDeploymentsCount > 0)
            {
                tenantEnvironment.AllowedEnvironments.AddRange(mappedEnvironments);
            }

            // A minimum of zero means every mapped environment must succeed before the tenant
            // moves on.
            if (phase.MinimumEnvironmentsBeforePromotion != 0 && successfulDeploymentsCount >= phase.MinimumEnvironmentsBeforePromotion)
            {
                continue;
            }

            if (successfulDeploymentsCount != mappedEnvironments.Count)
            {
                tenantEnvironment.CanProceedToNextPhase = phase.IsOptionalPhase;
            }
        }
    }

    /// <summary>
    /// Maps each environment to its newest deployment by Created, when that deployment succeeded
    /// or is queued or executing after an earlier success. Other environments are absent from the
    /// dictionary.
    /// </summary>
    static Dictionary<DeploymentEnvironmentId, DeploymentSummary> GetLatestSuccessfulDeploymentByEnvironment(IUnrestrictedDeploymentSummaries deployments)
    {
        // Each group is non-empty, so First always finds the newest deployment. Example: newest
        // Executing with an earlier Success maps to the executing deployment, while newest Failed
        // drops the environment.
        return deployments.UnrestrictedSummaries
            .GroupBy(d => d.EnvironmentId)
            .Select(g => new
            {
                g,
                first = g.OrderByDescending(d => d.Created).First()
            })
            .Where(a => a.first.TaskState == ServerTaskState.Success
                || ((a.first.TaskState.IsQueued() || a.first.TaskState == ServerTaskState.Executing)
                    && a.g.Any(d => d.TaskState == ServerTaskState.Success)))
            .Select(a => new
            {
                Env = a.g.Key,
                Deployment = a.first
            })
            .ToDictionary(p => p.Env, p => p.Deployment);
    }

    /// <summary>
    /// Keeps environments with at least one successful deployment, each ordered newest first by
    /// Created.
    /// </summary>
    static Dictionary<DeploymentEnvironmentId, IOrderedEnumerable<DeploymentSummary>> GetDeploymentsByEnvironmentWhereAnyDeploymentHasBeenSuccessful(IUnrestrictedDeploymentSummaries deploymentSummaries)
    {
        return deploymentSummaries.UnrestrictedSummaries
            .GroupBy(d => d.EnvironmentId)
            .Where(x => x.Any(deployment => deployment.TaskState == ServerTaskState.Success))
            .Select(x => new
            {
                Env = x.Key,
                Deployments = x.OrderByDescending(d => d.Created)
            })
            .ToDictionary(p => p.Env, p => p.Deployments);
    }

    static IEnumerable<DeploymentEnvironmentId> GetEnvironmentsThatHaveAlreadyBeenDeployedTo(Dictionary<DeploymentEnvironmentId, IOrderedEnumerable<DeploymentSummary>> deploymentsByEnvironment)
    {
        // This filter matches the one used to build the dictionary, so every key is returned.
        return deploymentsByEnvironment.Where(d => d.Value.Any(x => x.TaskState == ServerTaskState.Success)).Select(d => d.Key);
    }
}
