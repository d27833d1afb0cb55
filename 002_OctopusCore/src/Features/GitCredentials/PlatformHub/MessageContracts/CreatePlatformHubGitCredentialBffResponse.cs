using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="CreatePlatformHubGitCredentialBffCommand" />.
    /// </summary>
    public class CreatePlatformHubGitCredentialBffResponse : IResponse
    {
        /// <summary>
        /// Constructs a CreatePlatformHubGitCredentialBffResponse.
        /// </summary>
        /// <param name="gitCredential">The new git credential.</param>
        public CreatePlatformHubGitCredentialBffResponse(GitCredentialResource gitCredential)
        {
            // The response carries the full mapped resource, including a password wrapped for
            // outbound use.
            this.GitCredential = gitCredential;
        }

        /// <summary>
        /// Protected parameterless constructor for deserialization; leaves GitCredential unset.
        /// </summary>
        protected CreatePlatformHubGitCredentialBffResponse() { }

        [Required]
        public GitCredentialResource GitCredential { get; set; }
    }
}
