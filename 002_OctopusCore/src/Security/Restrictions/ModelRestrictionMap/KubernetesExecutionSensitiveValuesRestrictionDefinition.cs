/*
 * Registers KubernetesExecutionSensitiveValuesCustomRestriction as the only restriction for
 * KubernetesExecutionSensitiveValues documents. View decisions for this model and its subtypes
 * therefore come from that class and its filter.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesExecutionSensitiveValuesRestrictionDefinition: SpaceDocumentRestrictionDefinition<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesExecutionSensitiveValues, KubernetesExecutionSensitiveValuesId> restrictionBuilder)
        {
            return restrictionBuilder
                   .AddCustomRestriction<KubernetesExecutionSensitiveValuesCustomRestriction>();
        }
    }
}
