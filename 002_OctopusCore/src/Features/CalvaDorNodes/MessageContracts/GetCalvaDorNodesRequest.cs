/*
 * Defines the node list query: an optional partial name, optional skip and take values with their
 * own validators, and an optional set of ids, answered by a paginated resource collection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class GetCalvaDorNodesRequest : IRequest<GetCalvaDorNodesRequest, GetCalvaDorNodesResponse>, IOptionalPaginationRequest, ISystemScoped
{
    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    public int? Skip { get; set; }

    [Optional]
    [PaginationTakeValidator]
    [PaginationTakeDescription]
    public int? Take { get; set; }

    /// <summary>
    /// Defaults to an empty array, so a request that omits Ids gives the handler an empty sequence
    /// to convert instead of null.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<CalvaDorNodeId> Ids { get; set; } = Array.Empty<CalvaDorNodeId>();
}

[MessageContract]
public class GetCalvaDorNodesResponse
{
    protected GetCalvaDorNodesResponse() { }

    public GetCalvaDorNodesResponse(ResourceCollection<CalvaDorNodeResource> calvaDorNodeResource)
    {
        CalvaDorNodeResource = calvaDorNodeResource;
    }

    [Required]
    public ResourceCollection<CalvaDorNodeResource> CalvaDorNodeResource { get; set; } = null!;
}
