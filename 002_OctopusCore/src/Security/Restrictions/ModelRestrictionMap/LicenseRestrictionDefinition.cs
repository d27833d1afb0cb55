/*
 * Limits license system documents, keyed by string, to the builder's SystemAdministratorsOnly
 * rule, with nothing else added.
 */
using Octopus.Core.Model.Installation;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class LicenseRestrictionDefinition : SystemDocumentRestrictionDefinition<License, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<License, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
