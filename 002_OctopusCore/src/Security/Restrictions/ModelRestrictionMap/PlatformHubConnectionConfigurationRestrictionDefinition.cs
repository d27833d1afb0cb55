/*
 * Controls access to the system-wide Platform Hub connection settings. Viewing needs
 * PlatformHubView and editing needs PlatformHubEdit. Creating and deleting the settings are
 * reserved for the system, and no user permission grants them.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PlatformHubConnectionConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<PlatformHubConnectionConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<PlatformHubConnectionConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.PlatformHubView)
                    .Edit(Permission.PlatformHubEdit)
                    .OnlySystemCanCreate()
                    .OnlySystemCanDelete());
    }
}
