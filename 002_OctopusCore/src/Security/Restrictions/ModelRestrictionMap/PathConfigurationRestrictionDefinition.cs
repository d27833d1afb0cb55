/*
 * Applies the builder's shared SystemConfiguratorsCanModifyOnly preset to the system path
 * configuration document, instead of mapping permissions for each action.
 */
using Octopus.Core.Model.Configuration;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PathConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<PathConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<PathConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
    }
}
