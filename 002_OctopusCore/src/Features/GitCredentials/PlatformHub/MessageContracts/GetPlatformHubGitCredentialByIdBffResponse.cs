using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="GetPlatformHubGitCredentialByIdBffRequest" />.
    /// </summary>
    public class GetPlatformHubGitCredentialByIdBffResponse : IResponse
    {
        /// <summary>
        /// Constructs a GetPlatformHubGitCredentialByIdBffResponse.
        /// </summary>
        /// <param name="gitCredential">The get git credential Model.</param>
        public GetPlatformHubGitCredentialByIdBffResponse(GitCredentialResource gitCredential)
        {
            // The resource is produced by the platform hub mapping, which reports the space as the
            // system space.
            GitCredential = gitCredential;
        }

        /// <summary>
        /// Protected constructor used only when deserializing the response.
        /// </summary>
        protected GetPlatformHubGitCredentialByIdBffResponse() { }

        /// <summary>
        /// The credential for this Git rep.
        /// </summary>
        [Required]
        public GitCredentialResource GitCredential { get; set; }
    }
}
