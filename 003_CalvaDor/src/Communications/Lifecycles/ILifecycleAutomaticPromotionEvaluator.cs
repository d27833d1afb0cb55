/*
 * Declares a synchronous evaluation that takes a lifecycle, the static environments, deployment
 * summaries, a tenant and a project id. It returns a reference collection of environment ids for
 * that tenant.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Communications.Lifecycles
{
    public interface ILifecycleAutomaticPromotionEvaluator
    {
        ReferenceCollection<DeploymentEnvironmentId> EvaluateNextAutoDeployEnvironmentsForTenant(Lifecycle lifecycle,
            IReadOnlyList<StaticDeploymentEnvironment> environments,
            IReadOnlyList<DeploymentSummary> deploymentSummaries,
            Tenant tenant,
            ProjectId projectId);
    }
}
