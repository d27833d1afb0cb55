/*
 * Limits ArchivableEvent system documents to the builder's SystemAdministratorsOnly rule, so no
 * conventional per-action permissions are set for them.
 */
using Octopus.Core.EventRetention;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ArchivableEventSystemRestrictionDefinition : SystemDocumentRestrictionDefinition<ArchivableEvent, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ArchivableEvent, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
