/*
 * Gives GitHub account cache entries, which are documents at system level rather than in a space,
 * a conventional rule that puts no permission on view, edit, create or delete.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GitHubAccountCacheRestrictionDefinition : SystemDocumentRestrictionDefinition<GitHubAccountCacheEntry, GitHubAccountCacheEntryId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GitHubAccountCacheEntry, GitHubAccountCacheEntryId> restrictionBuilder)
    {
        // No custom restriction is added, so this conventional rule is the only one set here.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions
                    .ViewIsUnrestricted()
                    .EditIsUnrestricted()
                    .CreateIsUnrestricted()
                    .DeleteIsUnrestricted());
    }
}
