/*
 * Turns an anonymous access credential into an AnonymousRepositoryGitCredential on both the
 * restricted and unrestricted paths, without reading any field of the input.
 */
using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion;

public class AnonymousGitRepositoryAccessCredentialConverter : GitCredentialConverter<AnonymousGitRepositoryAccessCredential>
{
    protected override IRepositoryGitCredential ConvertInternal(AnonymousGitRepositoryAccessCredential credential) =>
        new AnonymousRepositoryGitCredential();

    /// <summary>
    /// Builds exactly what ConvertInternal builds, so the unrestricted path changes nothing here.
    /// </summary>
    protected override IRepositoryGitCredential ConvertUnrestrictedInternal(AnonymousGitRepositoryAccessCredential credential) =>
        new AnonymousRepositoryGitCredential();
}
