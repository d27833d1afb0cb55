using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion
{
    /// <summary>
    /// Defines a mechanism capable of converting a <see cref="GitRepositoryAccessCredential" /> into another
    /// commonly accepted credential type.
    /// </summary>
    public interface IGitCredentialConverter : ICanConvertGitCredential
    {
        /// <summary>
        /// Convert from <see cref="GitRepositoryAccessCredential" /> to another
        /// commonly accepted credential type.
        /// </summary>
        /// <param name="credential">The credential to convert from.</param>
        IRepositoryGitCredential Convert(GitRepositoryAccessCredential credential);
    }
}
