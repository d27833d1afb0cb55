/*
 * Restricts viewing, editing, creating and deleting the GitHub App configuration document to
 * holders of the ConfigureServer permission. It uses the conventional restriction builder for
 * system documents.
 */
using Octopus.Core.Resources;
using Octopus.Core.Security.Restrictions;

namespace Octopus.Core.Model.GitHub
{
    public class GitHubAppConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<GitHubAppConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<GitHubAppConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions
                .View(Permission.ConfigureServer)
                .Edit(Permission.ConfigureServer)
                .Create(Permission.ConfigureServer)
                .Delete(Permission.ConfigureServer));
        }
    }
}
