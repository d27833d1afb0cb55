/*
 * Restricts GitHub repository cache entries, which are documents at system level, by setting each
 * of view, edit, create and delete to an OnlySystemCan convention. The GitHub account cache
 * entries, by contrast, leave all four unrestricted.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Restrictions;
using Octopus.Core.Security.Restrictions.ModelRestrictionMap;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GitHubRepositoryCacheEntryRestrictionDefinition : SystemDocumentRestrictionDefinition<GitHubRepositoryCacheEntry, GitHubRepositoryCacheEntryId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GitHubRepositoryCacheEntry, GitHubRepositoryCacheEntryId> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions =>
                    conventions
                        .OnlySystemCanView()
                        .OnlySystemCanEdit()
                        .OnlySystemCanCreate()
                        .OnlySystemCanDelete());
    }
}
