/*
 * Restricts sensitive values of Kubernetes runbook runs within a space, keyed by
 * KubernetesExecutionSensitiveValuesId, through one conventional rule. Viewing requires
 * RunbookRunView, while edit, create and delete use the builder's OnlySystemCan rules, and scoping
 * is set to NotScoped.
 */
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesRunbookRunSensitiveValuesRestrictionDefinition : SpaceDocumentRestrictionDefinition<KubernetesRunbookRunSensitiveValues, KubernetesExecutionSensitiveValuesId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesRunbookRunSensitiveValues, KubernetesExecutionSensitiveValuesId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.RunbookRunView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(), scoping => scoping.NotScoped());
        }
    }
}
