using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Base;
using CalvaDor.MessageContracts.Base.Attributes;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.GitCredentials.PlatformHub.MessageContracts
{
    /// <summary>
    /// Gets a list of git credentials.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    public class GetPlatformHubGitCredentialsBffRequest : IRequest<GetPlatformHubGitCredentialsBffRequest, GetPlatformHubGitCredentialsBffResponse>, IOptionalPaginationRequest
    {
        /// <summary>
        /// The only constructor is protected, so this request is built by binding rather than by
        /// callers; all filters and paging values are optional.
        /// </summary>
        protected GetPlatformHubGitCredentialsBffRequest()
        {
        }

        /// <summary>
        /// Gets or sets the Name of the resource to search for.
        /// </summary>
        [Optional]
        public string? Name { get; set; }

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
