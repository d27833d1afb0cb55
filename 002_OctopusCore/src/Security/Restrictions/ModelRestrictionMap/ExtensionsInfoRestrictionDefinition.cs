/*
 * Restricts ExtensionsInfo documents, keyed by string, through the builder's
 * SystemConfiguratorsOnly rule instead of per-operation permissions.
 */
using Octopus.Core.Model.Server;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ExtensionsInfoRestrictionDefinition : SystemDocumentRestrictionDefinition<ExtensionsInfo, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ExtensionsInfo, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
