/*
 * Restricts Kubernetes task resource status documents in a space with one unscoped conventional
 * rule. Viewing requires TaskView, while edit, create and delete are each marked unrestricted.
 * Unlike the sensitive-values rule, writes are not limited to the system.
 */
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Model.Kubernetes;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesTaskResourceStatusRestrictionMap : SpaceDocumentRestrictionDefinition<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesTaskResourceStatus, KubernetesTaskResourceStatusId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.View(Permission.TaskView).EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(), scoping => scoping.NotScoped());
        }
    }
}
