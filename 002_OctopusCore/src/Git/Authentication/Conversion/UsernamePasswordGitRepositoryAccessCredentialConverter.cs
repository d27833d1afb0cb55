/*
 * Converts an inline username/password credential directly into a
 * UsernamePasswordRepositoryGitCredential that carries the same username and sensitive password.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public class UsernamePasswordGitRepositoryAccessCredentialConverter : GitCredentialConverter<UsernamePasswordGitRepositoryAccessCredential>
{
    protected override IRepositoryGitCredential ConvertInternal(UsernamePasswordGitRepositoryAccessCredential credential) =>
        new UsernamePasswordRepositoryGitCredential(credential.Username, credential.Password);

    /// <summary>
    /// Builds the same credential as ConvertInternal; the unrestricted path adds nothing.
    /// </summary>
    protected override IRepositoryGitCredential ConvertUnrestrictedInternal(UsernamePasswordGitRepositoryAccessCredential credential) =>
        new UsernamePasswordRepositoryGitCredential(credential.Username, credential.Password);
}
