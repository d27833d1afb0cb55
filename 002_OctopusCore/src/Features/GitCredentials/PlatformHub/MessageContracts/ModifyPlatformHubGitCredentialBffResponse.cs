using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="ModifyPlatformHubGitCredentialBffCommand" />.
    /// </summary>
    public class ModifyPlatformHubGitCredentialBffResponse : IResponse
    {
        /// <summary>
        /// Constructs a ModifyPlatformHubGitCredentialBffResponse.
        /// </summary>
        /// <param name="gitCredential">The modify git credential Model.</param>
        public ModifyPlatformHubGitCredentialBffResponse(GitCredentialResource gitCredential)
        {
            // Returns the mapped credential after the update has been stored.
            GitCredential = gitCredential;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected ModifyPlatformHubGitCredentialBffResponse() { }

        /// <summary>
        /// The credential for this Git rep.
        /// </summary>
        [Required]
        public GitCredentialResource GitCredential { get; set; }
    }
}
