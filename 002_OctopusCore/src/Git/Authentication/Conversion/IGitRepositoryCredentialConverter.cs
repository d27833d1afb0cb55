using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion
{
    /// <summary>
    /// Defines a mechanism capable of converting a <see cref="GitRepositoryAccessCredential" />
    /// into an alternative type.
    /// </summary>
    public interface IGitRepositoryCredentialConverter
    {
        /// <summary>
        /// Converts from <see cref="GitRepositoryAccessCredential" /> to an alternative type.
        /// </summary>
        /// <param name="credential">The credential to convert from.</param>
        IRepositoryGitCredential Convert(GitRepositoryAccessCredential credential);
    }
}
