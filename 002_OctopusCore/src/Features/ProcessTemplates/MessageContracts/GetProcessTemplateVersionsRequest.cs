/*
 * A request for the versions of the template named by Slug, answered with a bare array of
 * ProcessTemplateVersionResource. It takes no Git ref or space, and Skip and Take are its optional
 * pagination fields from IOptionalPaginationRequest.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateVersionsRequest : IRequest<GetProcessTemplateVersionsRequest, ProcessTemplateVersionResource[]>, IOptionalPaginationRequest
    {
        protected GetProcessTemplateVersionsRequest() { }

        public GetProcessTemplateVersionsRequest(string slug)
        {
            Slug = slug;
        }

        [Required]
        public string Slug { get; set; } = null!;

        [PaginationSkipValidator][PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }
        [PaginationTakeValidator][PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
