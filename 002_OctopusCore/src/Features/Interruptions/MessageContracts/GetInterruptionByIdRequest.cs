/*
 * Defines a request message carrying a space and a string id, tied by its IRequest type arguments
 * to a response message that wraps one InterruptionResource. Both classes have settable properties
 * and a public constructor that fills them.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class GetInterruptionByIdRequest : IRequest<GetInterruptionByIdRequest, GetInterruptionByIdResponse>
{
    /// <summary>
    /// Leaves both properties unset, and only derived types can call it.
    /// </summary>
    protected GetInterruptionByIdRequest()
    {
    }

    public GetInterruptionByIdRequest(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public string Id { get; set; }
}

[MessageContract]
public class GetInterruptionByIdResponse
{
    protected GetInterruptionByIdResponse()
    {
    }

    public GetInterruptionByIdResponse(InterruptionResource resource)
    {
        Resource = resource;
    }

    [Required] public InterruptionResource Resource { get; set; }
}
