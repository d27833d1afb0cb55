using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// Gets the credential usage of a git credential.
    /// </summary>
    public class GetGitCredentialUsageByIdRequest : IRequest<GetGitCredentialUsageByIdRequest, GetGitCredentialUsageByIdResponse>
    {
        /// <summary>
        /// Constructs a GetGitCredentialUsageByIdRequest.
        /// </summary>
        /// <param name="spaceId">The Id of the parent <see cref="SpaceResource" />.</param>
        /// <param name="id">The Id of the git credential.</param>
        public GetGitCredentialUsageByIdRequest(SpaceId spaceId, GitCredentialId id)
        {
            // The usage is looked up within the given space.
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected GetGitCredentialUsageByIdRequest() { }

        /// <summary>
        /// The Id of the parent space.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The Id of the git credential.
        /// </summary>
        [Required]
        public GitCredentialId Id { get; set; }
    }
}
