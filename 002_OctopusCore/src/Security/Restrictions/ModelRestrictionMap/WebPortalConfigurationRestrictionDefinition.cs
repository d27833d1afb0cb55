/*
 * Guards the system-level web portal configuration document with the builder's
 * SystemConfiguratorsOnly rule and nothing else.
 */
#nullable enable
using Octopus.Core.Model;
using Octopus.Core.WebPortal;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class WebPortalConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<WebPortalConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<WebPortalConfiguration, string> restrictionBuilder)
        => restrictionBuilder.SystemConfiguratorsOnly();
}
