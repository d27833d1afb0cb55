/*
 * Guards a space's git credentials with one unscoped conventional rule. Reading needs
 * GitCredentialView, while editing, creating and deleting all need the same GitCredentialEdit
 * permission. Anyone allowed to change a credential can therefore also add or remove credentials
 * in that space.
 */
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SpaceGitCredentialRestrictionDefinition : SpaceDocumentRestrictionDefinition<SpaceGitCredential, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<SpaceGitCredential, string> restrictionBuilder)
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
