/*
 * Message contracts for listing compliance policy summaries at a Git ref, with their response. The
 * request requires GitRef. PartialName, Skip and Take are optional, and the two paging properties
 * carry the pagination validator and description attributes. The response returns an array of
 * summaries with three counts: items per page, filtered items and total items. All four response
 * values are set only through its constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.CompliancePolicies.Bff.MessageContracts
{
    [MessageContractAttribute]
    public class GetAllCompliancePolicySummariesBffRequest :
        IRequest<GetAllCompliancePolicySummariesBffRequest, GetAllCompliancePolicySummariesBffResponse>,
        IOptionalPaginationRequest
    {
        /// <summary>
        /// Leaves every property unset, including the required GitRef, for code that fills the
        /// properties after construction.
        /// </summary>
        public GetAllCompliancePolicySummariesBffRequest()
        {
        }

        public GetAllCompliancePolicySummariesBffRequest(GitUnknownRef gitRef)
        {
            GitRef = gitRef;
        }

        [Required]
        public GitUnknownRef GitRef { get; set; }

        [Optional]
        public string? PartialName { get; set; }

        /// <summary>
        /// Nullable, so a request may omit Skip; the attributes attach the shared pagination rule
        /// and description to it.
        /// </summary>
        [PaginationSkipValidator, PaginationSkipDescription, Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator, PaginationTakeDescription, Optional]
        public int? Take { get; set; }
    }

    [MessageContractAttribute]
    public class GetAllCompliancePolicySummariesBffResponse
    {
        /// <summary>
        /// The private setters mean the policies and the three counts can be read but not changed
        /// once the response is built.
        /// </summary>
        public GetAllCompliancePolicySummariesBffResponse(CompliancePolicySummaryResource[] policies, int itemsPerPage, int filteredItemsCount, int totalItemsCount)
        {
            Policies = policies;
            ItemsPerPage = itemsPerPage;
            FilteredItemsCount = filteredItemsCount;
            TotalItemsCount = totalItemsCount;
        }

        [Required]
        public CompliancePolicySummaryResource[] Policies { get; private set; }

        [Required]
        public int ItemsPerPage { get; private set; }

        [Required]
        public int FilteredItemsCount { get; private set; }

        [Required]
        public int TotalItemsCount { get; private set; }
    }
}
