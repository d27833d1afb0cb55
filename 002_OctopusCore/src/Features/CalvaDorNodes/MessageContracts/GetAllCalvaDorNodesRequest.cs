/*
 * Defines a request with no fields for every node and a response holding the node resources as a
 * required read-only collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes.MessageContracts;

[MessageContract]
public class GetAllCalvaDorNodesRequest : IRequest<GetAllCalvaDorNodesRequest, GetAllCalvaDorNodesResponse>, ISystemScoped
{
}

[MessageContract]
public class GetAllCalvaDorNodesResponse
{
    protected GetAllCalvaDorNodesResponse() { }

    /// <summary>
    /// The given collection is kept by reference and exposed as is.
    /// </summary>
    public GetAllCalvaDorNodesResponse(IReadOnlyCollection<CalvaDorNodeResource> calvaDorNodeResources)
    {
        CalvaDorNodeResources = calvaDorNodeResources;
    }

    [Required]
    public IReadOnlyCollection<CalvaDorNodeResource> CalvaDorNodeResources { get; set; } = null!;
}
