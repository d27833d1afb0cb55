/*
 * Answers the freeze questions that both deployment-start checks ask about one deployment: which
 * freezes are active now, whether an autoscale override or manual overrides exist for it, and
 * which active freezes no manual override covers. Freezes and overrides are read from read-only
 * document stores, and the current time comes from the injected TimeProvider. Callers fetch active
 * freezes first, then pass that list and the manual overrides into
 * HasActiveFreezesWithoutManualOverrides.
 */
using System.Linq;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart
{
    public class DeploymentFreezeChecker : IDeploymentFreezeChecker
    {
        readonly IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezes;
        readonly IReadOnlyDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId> overrides;
        readonly TimeProvider timeProvider;
        readonly IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes;

        public DeploymentFreezeChecker(IReadOnlyDocumentStore<DeploymentFreeze, DeploymentFreezeId> freezes, IReadOnlyDocumentStore<DeploymentFreezeOverride, DeploymentFreezeOverrideId> overrides, TimeProvider timeProvider, IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes)
        {
            this.freezes = freezes;
            this.overrides = overrides;
            this.timeProvider = timeProvider;
            this.shouldIgnoreDeploymentFreezes = shouldIgnoreDeploymentFreezes;
        }

        public bool HasActiveDeploymentFreezes(Deployment deployment, out IReadOnlyCollection<DeploymentFreeze> activeFreezes)
        {
            // The time is read once so the project-level and tenant-level queries judge activity
            // against the same instant.
            var moment = timeProvider.GetUtcNow();
            activeFreezes = freezes.Query().GetActive(moment, deployment.ProjectId, deployment.EnvironmentId, shouldIgnoreDeploymentFreezes);
            // Tenant freezes are looked up only for tenanted deployments; otherwise the project
            // and environment result stands alone.
            if (deployment.TenantId is not null)
            {
                var tenantFreezes = freezes.Query().GetActive(moment, deployment.TenantId, deployment.ProjectId, deployment.EnvironmentId, shouldIgnoreDeploymentFreezes);
                // Concatenation keeps both result sets, and the list is materialised so the out
                // value is a concrete collection.
                activeFreezes = activeFreezes.Concat(tenantFreezes).ToList();
            }

            return activeFreezes.Any();
        }

        public bool HasAutoscaleDeploymentFreezeOverride(Deployment deployment, out AutoScaleDeploymentFreezeOverride? autoScaleFreezeOverride)
        {
            // ToList runs the filtered query against the store, then Cast converts each matching
            // record to the autoscale subtype in memory; only the first match is kept.
            autoScaleFreezeOverride = overrides.Query()
                                               .Where(o => o.DeploymentId == deployment.Id &&
                                                           o.FreezeOverrideType == DeploymentFreezeOverrideType.AutoScale)
                                               .ToList()
                                               .Cast<AutoScaleDeploymentFreezeOverride>()
                                               .FirstOrDefault();
            return autoScaleFreezeOverride is not null;
        }

        public bool HasManualDeploymentFreezeOverrides(Deployment deployment, out IReadOnlyCollection<ManualDeploymentFreezeOverride> manualDeploymentFreezeOverrides)
        {
            // The out list is assigned even when it ends up empty, so callers can pass it on
            // whether or not this returns true.
            manualDeploymentFreezeOverrides = overrides.Query()
                                  .Where(o => o.DeploymentId == deployment.Id &&
                                              o.FreezeOverrideType == DeploymentFreezeOverrideType.Manual)
                                  .ToList()
                                  .Cast<ManualDeploymentFreezeOverride>()
                                  .ToList();

            return manualDeploymentFreezeOverrides.Any();
        }

        public bool HasActiveFreezesWithoutManualOverrides(IReadOnlyCollection<DeploymentFreeze> activeFreezes, IReadOnlyCollection<ManualDeploymentFreezeOverride> manualDeploymentFreezeOverrides, out IReadOnlyCollection<DeploymentFreeze> activeFreezesWithoutOverrides)
        {
            // ExceptBy drops every active freeze whose Id appears in any override's FreezeIds and
            // yields each remaining Id once; e.g. active A, B, C with overrides covering {A} and
            // {C, D} leaves only B.
            activeFreezesWithoutOverrides = activeFreezes.ExceptBy(manualDeploymentFreezeOverrides.SelectMany(o => o.FreezeIds), freeze => freeze.Id).ToList();
            return activeFreezesWithoutOverrides.Any();
        }
    }
}
