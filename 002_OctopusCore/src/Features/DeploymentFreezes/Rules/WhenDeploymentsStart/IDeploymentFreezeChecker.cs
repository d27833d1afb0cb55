/*
 * Checks a deployment against deployment freezes using the bool-plus-out pattern. Each method
 * returns whether something was found and hands the found items back through an out argument. The
 * collections produced by HasActiveDeploymentFreezes and HasManualDeploymentFreezeOverrides have
 * exactly the types that HasActiveFreezesWithoutManualOverrides takes as input.
 */
using System.Collections.Generic;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;

#nullable enable
namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart
{
    public interface IDeploymentFreezeChecker
    {
        bool HasActiveDeploymentFreezes(Deployment deployment,
            out IReadOnlyCollection<DeploymentFreeze> activeFreezes);

        /// <summary>
        /// The autoscale override out value is nullable, so callers should read it only after
        /// checking the returned bool.
        /// </summary>
        bool HasAutoscaleDeploymentFreezeOverride(Deployment deployment, out AutoScaleDeploymentFreezeOverride? autoScaleFreezeOverride);
        bool HasManualDeploymentFreezeOverrides(Deployment deployment, out IReadOnlyCollection<ManualDeploymentFreezeOverride> manualDeploymentFreezeOverrides);
        /// <summary>
        /// Works on collections already gathered rather than on a Deployment, so it does no lookup
        /// of its own.
        /// </summary>
        bool HasActiveFreezesWithoutManualOverrides(IReadOnlyCollection<DeploymentFreeze> activeFreezes, IReadOnlyCollection<ManualDeploymentFreezeOverride> manualDeploymentFreezeOverrides, out IReadOnlyCollection<DeploymentFreeze> activeFreezesWithoutOverrides);
    }
}
