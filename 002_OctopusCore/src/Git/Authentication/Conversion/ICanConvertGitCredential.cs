using Octopus.Core.Model.GitCredentials;

namespace Octopus.Core.Git.Authentication.Conversion
{
    /// <summary>
    /// Defines a mechanism capable of determining whether it can convert a given <see cref="GitRepositoryAccessCredential"/>
    /// into an alternative type.
    /// </summary>
    public interface ICanConvertGitCredential
    {
        /// <summary>
        /// Checks a <see cref="GitRepositoryAccessCredential"/> to determine if it can be converted
        /// into an alternative type.
        /// </summary>
        /// <param name="credential">The credential to check for its ability to be converted into an alternative type.</param>
        /// <returns><c>true</c> if the specified credential can be converted; otherwise, <c>false</c>.</returns>
        bool CanConvert(GitRepositoryAccessCredential credential);
    }
}
