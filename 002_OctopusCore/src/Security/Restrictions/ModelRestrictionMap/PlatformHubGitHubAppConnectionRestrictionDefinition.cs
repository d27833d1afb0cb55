/*
 * Protects Platform Hub GitHub App connections, which are keyed by GitHubAppConnectionId. Viewing
 * requires PlatformHubView. Editing, creating and deleting all require PlatformHubEdit. As a
 * system-level definition it passes no scoping lambda, unlike the space-level definitions.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Resources;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PlatformHubGitHubAppConnectionRestrictionDefinition : SystemDocumentRestrictionDefinition<PlatformHubGitHubAppConnection, GitHubAppConnectionId>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<PlatformHubGitHubAppConnection, GitHubAppConnectionId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}
