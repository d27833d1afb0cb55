using Octopus.Core.Model.GitCredentials;
using Octopus.Git.Credentials;

namespace Octopus.Core.Git.Authentication.Conversion
{
    /// <summary>
    /// Defines a mechanism capable of converting an <see cref="GitRepositoryAccessCredential" />
    /// into an alternative type.
    /// </summary>
    /// <remarks>Useful because Server and Tentacle core share the same interface
    /// such that it makes it impossible to provide different mechanisms that valid for either server
    /// or Tentacle.</remarks>
    public interface IUnrestrictedGitRepositoryCredentialConverter
    {
        /// <summary>
        /// Converts from <see cref="GitRepositoryAccessCredential" /> to an alternative type.
        /// </summary>
        /// <param name="credential">The credential to convert from.</param>
        IRepositoryGitCredential Convert(GitRepositoryAccessCredential credential);
    }
}
