/*
 * Request for a filtered, optionally paginated list of custom fields in one space, answered by
 * GetCustomFieldsResponse. Ids, PartialName and Scopes are optional filters, and the two
 * collections start empty rather than null. Skip and Take are nullable, and their pagination
 * attributes supply the validation and descriptions used by the message contracts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.CustomFields;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.CustomFields.MessageContracts
{
    /// <summary>
    /// IOptionalPaginationRequest marks that Skip and Take may both be left unset.
    /// </summary>
    public class GetCustomFieldsRequest : IRequest<GetCustomFieldsRequest, GetCustomFieldsResponse>, IOptionalPaginationRequest
    {
        protected GetCustomFieldsRequest()
        {
        }

        public GetCustomFieldsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Optional] public IReadOnlyCollection<CustomFieldId> Ids { get; set; } = Array.Empty<CustomFieldId>();

        [Optional] public string? PartialName { get; set; }

        [Optional] public IReadOnlyCollection<CustomFieldScope> Scopes { get; set; } = Array.Empty<CustomFieldScope>();

        [Optional]
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        public int? Skip { get; set; }

        [Optional]
        [PaginationTakeDescription]
        [PaginationTakeValidator]
        public int? Take { get; set; }
    }
}
