/*
 * Configures access to EventRetentionConfiguration documents, keyed by string, by registering
 * ThrowingSystemDocumentRestriction for that type as its only rule, instead of conventional view,
 * edit, create and delete permissions.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class EventRetentionConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<EventRetentionConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<EventRetentionConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<EventRetentionConfiguration>>();
        }
    }
}
