using CalvaDor.MessageContracts.Base;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// Gets the details of a single git credential by its ID.
    /// </summary>
    public class GetGitCredentialByIdRequest : IRequest<GetGitCredentialByIdRequest, GetGitCredentialByIdResponse>
    {
        /// <summary>
        /// Constructs a GetGitCredentialByIdRequest.
        /// </summary>
        /// <param name="spaceId">The Id of the parent <see cref="SpaceResource" />.</param>
        /// <param name="id">The Id of the git credential material.</param>
        public GetGitCredentialByIdRequest(SpaceId spaceId, GitCredentialId id)
        {
            // The lookup is scoped to the space as well as the credential id.
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Protected constructor for deserialization.
        /// </summary>
        protected GetGitCredentialByIdRequest() { }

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
