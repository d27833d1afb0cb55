/*
 * Sets access rules for Git credential documents in a space. Viewing needs GitCredentialView, and
 * the rule uses no scoping.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class GitCredentialRestrictionDefinition : SpaceDocumentRestrictionDefinition<GitCredential, string>
{
    protected override IConfigurationComplete ConfigureRestriction(
        ISpaceRestrictionBuilder<GitCredential, string> restrictionBuilder)
    {
        return
            restrictionBuilder.AddConventionalRestriction(
                convention => convention
                              .View(Permission.GitCredentialView)
                              .Edit(Permission.GitCredentialEdit)
                              .Create(Permission.GitCredentialEdit)
                              .Delete(Permission.GitCredentialEdit),
                scoping => scoping
                    .NotScoped()
                );
    }
}
