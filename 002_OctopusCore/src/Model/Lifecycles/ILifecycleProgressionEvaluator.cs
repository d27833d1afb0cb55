/*
 * Computes a LifecycleProgression from a release's defect flag, its deployment summaries, every
 * environment and the lifecycle. Both overloads are synchronous and take no query executor, so
 * callers supply all the data up front.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Model.Lifecycles
{
    public interface ILifecycleProgressionEvaluator
    {
        /// <summary>
        /// This overload also takes tenants and a project id, which the shorter one below omits.
        /// </summary>
        LifecycleProgression Evaluate(
            bool releaseHasUnresolvedDefect,
            IUnrestrictedDeploymentSummaries deployments,
            IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments,
            Lifecycle lifecycle,
            IReadOnlyCollection<Tenant> tenants,
            ProjectId projectId);

        LifecycleProgression Evaluate(
            bool releaseHasUnresolvedDefect,
            IUnrestrictedDeploymentSummaries deployments,
            IReadOnlyCollection<StaticDeploymentEnvironment> allEnvironments,
            Lifecycle lifecycle);
    }
}
