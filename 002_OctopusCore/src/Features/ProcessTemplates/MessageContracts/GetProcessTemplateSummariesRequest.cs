/*
 * A paged query for template summaries on a Git ref, optionally filtered by PartialName, and its
 * reply. Skip and Take satisfy IOptionalPaginationRequest, carry the shared pagination validator
 * and description attributes, and are nullable, so both may be left unset. The reply carries the
 * page of summaries plus three counts: TotalResults, ItemsPerPage and TotalNoOfProcessTemplates.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateSummariesRequest : IRequest<GetProcessTemplateSummariesRequest, GetProcessTemplateSummariesResponse>, IOptionalPaginationRequest
    {
        protected GetProcessTemplateSummariesRequest() { }
        public GetProcessTemplateSummariesRequest(GitUnknownRef gitRef)
        {
            GitRef = gitRef;
        }
        
        [Required]
        public GitUnknownRef? GitRef { get; set; }
        [Optional]
        public string? PartialName { get; set; }
        [PaginationSkipValidator][PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }
        [PaginationTakeValidator][PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetProcessTemplateSummariesResponse
    {
        /// <summary>
        /// The three counts have protected setters, so they are filled only here, by a derived type
        /// or by reflection, while ProcessTemplateSummaries keeps a public setter.
        /// </summary>
        public GetProcessTemplateSummariesResponse(ProcessTemplateSummaryResource[] processTemplateSummaries, int totalResults, int itemsPerPage, int totalNoOfProcessTemplates)
        {
            ProcessTemplateSummaries = processTemplateSummaries;
            TotalResults = totalResults;
            ItemsPerPage = itemsPerPage;
            TotalNoOfProcessTemplates = totalNoOfProcessTemplates;
        }
        [Required]
        public ProcessTemplateSummaryResource[]? ProcessTemplateSummaries { get; set; }
        [Required]
        public int TotalResults { get; protected set; }
        [Required]
        public int ItemsPerPage { get; protected set; }

        [Required]
        public int TotalNoOfProcessTemplates { get; protected set; }
    }
}
