/*
 * Registers KubernetesMonitorRestriction as the only restriction for KubernetesMonitor documents,
 * so monitor access follows that class's deployment target checks.
 */
using Octopus.Core.Model.Observability;
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class KubernetesMonitorRestrictionDefinition : SpaceDocumentRestrictionDefinition<KubernetesMonitor, KubernetesMonitorId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<KubernetesMonitor, KubernetesMonitorId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<KubernetesMonitorRestriction>();
        }
    }
}
