/*
 * Message asking for the action template that corresponds to a community action template. It has a
 * required community template id and an optional space in which to look for the action template.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CommunityActionTemplateId = Octopus.Core.Model.Projects.CommunityActionTemplateId;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateByCommunityActionTemplateRequest : IRequest<GetActionTemplateByCommunityActionTemplateRequest, GetActionTemplateByCommunityActionTemplateResponse>
    {
        protected GetActionTemplateByCommunityActionTemplateRequest() { }

        public GetActionTemplateByCommunityActionTemplateRequest(CommunityActionTemplateId id)
        {
            Id = id;
        }

        [Required]
        public CommunityActionTemplateId Id { get; set; }
        /// <summary>
        /// Optional: it may be left unset, in which case the request names no space.
        /// </summary>
        [Optional]
        public SpaceId ActionTemplateSpaceId { get; set; }
    }
}
