/*
 * Requests one action template within a space and expects a GetActionTemplateByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateByIdRequest : IRequest<GetActionTemplateByIdRequest, GetActionTemplateByIdResponse>, ISpaceScoped
{
    protected GetActionTemplateByIdRequest()
    {
    }

    public GetActionTemplateByIdRequest(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required, UsedImplicitly]
    public SpaceId SpaceId { get; set; }

    /// <summary>
    /// Unlike the typed ActionTemplateId in the delete and logo contracts, this id is a plain
    /// string, so any string is accepted at this layer.
    /// </summary>
    [Required, UsedImplicitly]
    public string Id { get; set; }
}
