using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// The response from a <see cref="GetPlatformHubGitCredentialsBffRequest" />.
    /// </summary>
    public class GetPlatformHubGitCredentialsBffResponse : IResponse
    {
        /// <summary>
        /// Constructs a GetPlatformHubGitCredentialsBffResponse.
        /// </summary>
        /// <param name="gitCredentials">The get git credentials model.</param>
        public GetPlatformHubGitCredentialsBffResponse(PaginatedCollection<GitCredentialResource> gitCredentials)
        {
            // Uses a paginated collection, whereas the space-scoped list response uses a resource
            // collection.
            this.GitCredentials = gitCredentials;
        }

        /// <summary>
        /// Protected constructor for deserialization; GitCredentials stays unset.
        /// </summary>
        protected GetPlatformHubGitCredentialsBffResponse()
        {
        }

        /// <summary>
        /// A paginated collection of git credentials.
        /// </summary>
        [Required]
        public PaginatedCollection<GitCredentialResource> GitCredentials { get; set; }
    }
}
