/*
 * Sets the access rules for KubernetesDeploymentSensitiveValues documents. Reading requires
 * DeploymentView, edit, create and delete use the OnlySystemCan conventions, and no scoping
 * applies. The id type is the shared KubernetesExecutionSensitiveValuesId, whose base definition's
 * filter also gates this subtype on DeploymentView.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesDeploymentSensitiveValuesRestrictionDefinition : SpaceDocumentRestrictionDefinition<KubernetesDeploymentSensitiveValues, KubernetesExecutionSensitiveValuesId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesDeploymentSensitiveValues, KubernetesExecutionSensitiveValuesId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.DeploymentView)
                                                                    .OnlySystemCanEdit()
                                                                    .OnlySystemCanCreate()
                                                                    .OnlySystemCanDelete(),
                                            scoping => scoping.NotScoped());
        }
    }
}
