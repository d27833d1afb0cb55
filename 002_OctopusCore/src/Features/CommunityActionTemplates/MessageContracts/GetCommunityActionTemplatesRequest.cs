/*
 * Request for the list of community action templates. It implements optional pagination: both Skip
 * and Take may be omitted, and values that are supplied are checked by the pagination validator
 * attributes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplatesRequest : IRequest<GetCommunityActionTemplatesRequest, GetCommunityActionTemplatesResponse>, IOptionalPaginationRequest
    {
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
