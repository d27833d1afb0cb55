using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.GitCredentials.MessageContracts
{
    /// <summary>
    /// Gets the details of all GitCredentials
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class GetGitCredentialsRequest : IRequest<GetGitCredentialsRequest, GetGitCredentialsResponse>, IOptionalPaginationRequest
    {
        /// <summary>
        /// Protected constructor so binding can create the request and fill the optional filters.
        /// </summary>
        protected GetGitCredentialsRequest()
        {
        }

        /// <summary>
        /// Constructs a GetGitCredentialsRequest.
        /// </summary>
        /// <param name="spaceId">The Id of the parent <see cref="SpaceResource" />.</param>
        public GetGitCredentialsRequest(SpaceId spaceId)
        {
            // Only the space is required; Name, Skip and Take stay null when not supplied.
            SpaceId = spaceId;
        }

        /// <summary>
        ///     Gets or sets the space to search under.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Gets or sets the Name of the resource to search for.
        /// </summary>
        [Optional]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the number of items to skip when returning a page of results.
        /// </summary>
        /// <value>The number of items to skip.</value>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Gets or sets the number of items to return for a page of results.
        /// </summary>
        /// <value>The number of items to return.</value>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
