/*
 * Limits AuditStreamConfiguration system documents to the builder's SystemConfiguratorsOnly rule
 * rather than naming separate permissions for each action.
 */
using Octopus.Core.Auditing.AuditStream;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class AuditStreamConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<AuditStreamConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<AuditStreamConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
