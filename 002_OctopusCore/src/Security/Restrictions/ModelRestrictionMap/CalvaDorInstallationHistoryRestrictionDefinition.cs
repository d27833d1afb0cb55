/*
 * Limits installation-history system documents, keyed by string, to the builder's
 * SystemAdministratorsOnly rule, adding no conventional or custom rules.
 */
using Octopus.Core.Model.Installation;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CalvaDorInstallationHistoryRestrictionDefinition : SystemDocumentRestrictionDefinition<CalvaDorInstallationHistory, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<CalvaDorInstallationHistory, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
