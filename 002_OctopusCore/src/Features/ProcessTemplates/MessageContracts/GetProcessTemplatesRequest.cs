/*
 * A paged request for full process template resources on a Git ref, and its reply. It has no name
 * filter, and its reply has TotalResults and ItemsPerPage but no separate template total.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplatesRequest : IRequest<GetProcessTemplatesRequest, GetProcessTemplatesResponse>, IOptionalPaginationRequest
    {
        protected GetProcessTemplatesRequest() { }
        public GetProcessTemplatesRequest(GitUnknownRef gitRef)
        {
            GitRef = gitRef;
        }
        
        [Required]
        public GitUnknownRef? GitRef { get; set; }
        [PaginationSkipValidator][PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }
        [PaginationTakeValidator][PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetProcessTemplatesResponse
    {
        /// <summary>
        /// The counts have protected setters, so values go in only here or through a derived type;
        /// the array is stored by reference and is not copied.
        /// </summary>
        public GetProcessTemplatesResponse(ProcessTemplateResource[] processTemplates, int totalResults, int itemsPerPage)
        {
            this.ProcessTemplates = processTemplates;
            TotalResults = totalResults;
            ItemsPerPage = itemsPerPage;
        }

        [Required] public ProcessTemplateResource[]? ProcessTemplates { get; set; }
        [Required] public int TotalResults { get; protected set; }
        [Required] public int ItemsPerPage { get; protected set; }
    }
}
