/*
 * Guards ArchiveLimitConfiguration system documents with no conventional rules at all, only the
 * custom ThrowingSystemDocumentRestriction closed over this document type.
 */
using Octopus.Core.Configuration;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ArchiveLimitConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ArchiveLimitConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ArchiveLimitConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<ArchiveLimitConfiguration>>();
        }
    }
}
