/*
 * Pairs a request carrying a space and a string id with a response holding a UserResource. Unlike
 * the request, the response has no constructor that takes the user, and its Resource is nullable,
 * so it may come back unset.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class GetInterruptionResponsibleUserRequest : IRequest<GetInterruptionResponsibleUserRequest, GetInterruptionResponsibleUserResponse>
{
    protected GetInterruptionResponsibleUserRequest()
    {
    }

    public GetInterruptionResponsibleUserRequest(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public string Id { get; set; }
}

[MessageContract]
public class GetInterruptionResponsibleUserResponse
{
    [Optional]
    public UserResource? Resource { get; set; }
}
