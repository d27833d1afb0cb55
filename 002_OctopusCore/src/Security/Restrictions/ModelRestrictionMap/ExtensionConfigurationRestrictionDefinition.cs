/*
 * Limits access to ExtensionConfiguration documents, keyed by string, through the builder's
 * SystemAdministratorsOnly rule instead of separate view, edit, create and delete permissions.
 */
using Octopus.Core.Model.Extensions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ExtensionConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<ExtensionConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ExtensionConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnly();
        }
    }
}
