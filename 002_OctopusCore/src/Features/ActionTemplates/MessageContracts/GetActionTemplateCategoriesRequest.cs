/*
 * Asks for the action template categories in one space. The space id is its only input, and the
 * reply is a GetActionTemplateCategoriesResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using JetBrains.Annotations;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateCategoriesRequest : IRequest<GetActionTemplateCategoriesRequest, GetActionTemplateCategoriesResponse>, ISpaceScoped
    {
        protected GetActionTemplateCategoriesRequest()
        {
        }

        public GetActionTemplateCategoriesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }
        [Required, UsedImplicitly]
        public SpaceId SpaceId { get; set; }
    }
}
