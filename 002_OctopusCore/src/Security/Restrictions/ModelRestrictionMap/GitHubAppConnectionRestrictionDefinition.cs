/*
 * Sets access rules for space-scoped GitHub app connections using the Git credential permissions:
 * viewing needs GitCredentialView, and editing, creating and deleting all need GitCredentialEdit.
 */
using Octopus.Core.Model.GitHub;
using Octopus.Core.Resources;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class GitHubAppConnectionRestrictionDefinition
        : SpaceDocumentRestrictionDefinition<GitHubAppConnection, GitHubAppConnectionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<GitHubAppConnection, GitHubAppConnectionId> restrictionBuilder)
        {
            // The scoping callback picks NotScoped, so no scoping is added on top of the
            // permission checks.
            return restrictionBuilder
                .AddConventionalRestriction(convention =>
                    convention.View(Permission.GitCredentialView)
                        .Edit(Permission.GitCredentialEdit)
                        .Create(Permission.GitCredentialEdit)
                        .Delete(Permission.GitCredentialEdit),
                    scoping => scoping.NotScoped());
        }
    }
}
