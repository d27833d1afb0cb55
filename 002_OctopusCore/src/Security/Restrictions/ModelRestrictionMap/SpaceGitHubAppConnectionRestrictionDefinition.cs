/*
 * Applies the git credential permissions to GitHub App connections in a space. Viewing needs
 * GitCredentialView, and edit, create and delete all need GitCredentialEdit, with no scoping. This
 * document is keyed by GitHubAppConnectionId rather than a string, so the builder and the
 * definition are typed to that id.
 */
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Resources;
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SpaceGitHubAppConnectionRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceGitHubAppConnection, GitHubAppConnectionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceGitHubAppConnection, GitHubAppConnectionId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention
                                                          .View(Permission.GitCredentialView)
                                                          .Edit(Permission.GitCredentialEdit)
                                                          .Create(Permission.GitCredentialEdit)
                                                          .Delete(Permission.GitCredentialEdit),
                                                        scoping => scoping.NotScoped());
        }
    }
}
