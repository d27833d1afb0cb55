/*
 * Asks for the logo of an action template, identified by a typed id within a space. The reply is a
 * GetActionTemplateLogoResponse that holds the image stream and its content type.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateLogoRequest : IRequest<GetActionTemplateLogoRequest, GetActionTemplateLogoResponse>, ISpaceScoped
    {
        protected GetActionTemplateLogoRequest()
        {
        }

        public GetActionTemplateLogoRequest(SpaceId spaceId, ActionTemplateId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required, UsedImplicitly]
        public SpaceId SpaceId { get; set; }

        [Required, UsedImplicitly]
        public ActionTemplateId Id { get; set; }
    }
}
