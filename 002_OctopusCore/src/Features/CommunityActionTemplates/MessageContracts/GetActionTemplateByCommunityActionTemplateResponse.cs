/*
 * Response that returns a single action template resource found for a community action template
 * request.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateByCommunityActionTemplateResponse
    {
        /// <summary>
        /// The protected parameterless constructor leaves the resource unset, so code outside the
        /// class must supply one through the public constructor.
        /// </summary>
        protected GetActionTemplateByCommunityActionTemplateResponse() {}
        public GetActionTemplateByCommunityActionTemplateResponse(ActionTemplateResource actionTemplateResource)
        {
            ActionTemplateResource = actionTemplateResource;
        }

        [Required]
        public ActionTemplateResource ActionTemplateResource { get; set; }
    }
}
