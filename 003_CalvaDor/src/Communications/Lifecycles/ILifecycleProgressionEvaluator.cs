/*
 * Computes a LifecycleProgression from a release's deployments and unresolved-defect flag, the
 * environments, and the lifecycle, optionally scoped to tenants and a project.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.Communications.Lifecycles
{
    public interface ILifecycleProgressionEvaluator
    {
        LifecycleProgression Evaluate(bool releaseHasUnresolvedDefect, IList<DeploymentSummary> deployments, List<DeploymentEnvironment> allEnvironments, Lifecycle lifecycle, IList<Tenant> tenants, string projectId);
        /// <summary>
        /// Same evaluation without tenants or a project id.
        /// </summary>
        LifecycleProgression Evaluate(bool releaseHasUnresolvedDefect, IList<DeploymentSummary> deployments, List<DeploymentEnvironment> allEnvironments, Lifecycle lifecycle);
    }
}
