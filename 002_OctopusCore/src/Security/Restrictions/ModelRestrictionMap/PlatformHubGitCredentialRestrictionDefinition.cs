/*
 * Guards Platform Hub Git credentials as a system-level document keyed by string. PlatformHubView
 * allows reading, and PlatformHubEdit covers editing, creating and deleting alike. No space,
 * project or environment scoping is applied.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.GitCredentials.PlatformHub;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PlatformHubGitCredentialRestrictionDefinition : SystemDocumentRestrictionDefinition<PlatformHubGitCredential, string>
{
    protected override IConfigurationComplete ConfigureRestriction([NotNull] ISystemRestrictionBuilder<PlatformHubGitCredential, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(convention => convention.View(Permission.PlatformHubView).Edit(Permission.PlatformHubEdit).Create(Permission.PlatformHubEdit).Delete(Permission.PlatformHubEdit));
    }
}
