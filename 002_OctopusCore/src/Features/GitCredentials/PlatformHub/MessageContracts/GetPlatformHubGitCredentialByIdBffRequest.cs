using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// Gets the details of a single git credential by its ID.
    /// </summary>
    public class GetPlatformHubGitCredentialByIdBffRequest : IRequest<GetPlatformHubGitCredentialByIdBffRequest, GetPlatformHubGitCredentialByIdBffResponse>
    {
        /// <summary>
        /// Constructs a GetPlatformHubGitCredentialByIdBffRequest.
        /// </summary>
        /// <param name="id">The Id of the git credential.</param>
        public GetPlatformHubGitCredentialByIdBffRequest(GitCredentialId id)
        {
            // No space id is taken, since platform hub credentials sit outside any space.
            Id = id;
        }

        /// <summary>
        /// Protected constructor for deserialization; Id stays unset until the payload is bound.
        /// </summary>
        protected GetPlatformHubGitCredentialByIdBffRequest() { }

        /// <summary>
        /// The Id of the git credential.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }
    }
}
