/*
 * Defines a paged list request scoped to a space, with optional filters, and a response wrapping a
 * ResourceCollection of InterruptionResource. The public constructor sets only SpaceId, and the
 * filters and paging values are assigned afterwards through their setters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class ListInterruptionsRequest : IRequest<ListInterruptionsRequest, ListInterruptionsResponse>
{
    /// <summary>
    /// Defaults to an empty array rather than null, so reading Ids on a request that never set it
    /// yields zero elements.
    /// </summary>
    [Optional] public IReadOnlyCollection<string> Ids { get; set; } = Array.Empty<string>();

    protected ListInterruptionsRequest()
    {
    }

    public ListInterruptionsRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Optional] public string? Regarding { get; set; }
    [Optional] public bool? PendingOnly { get; set; }
    [Optional]
    [PaginationSkipDescription]
    [PaginationSkipValidator]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeDescription]
    [PaginationTakeValidator]
    public int? Take { get; set; }
}

[MessageContract]
public class ListInterruptionsResponse
{
    protected ListInterruptionsResponse()
    {
    }

    public ListInterruptionsResponse(ResourceCollection<InterruptionResource> resource)
    {
        Resource = resource;
    }

    [Required] public ResourceCollection<InterruptionResource> Resource { get; set; }
}
