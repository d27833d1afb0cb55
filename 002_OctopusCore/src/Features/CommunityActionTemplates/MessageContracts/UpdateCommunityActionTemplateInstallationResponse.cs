/*
 * Response returning the updated action template resource produced by the community template
 * update command.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class UpdateCommunityActionTemplateInstallationResponse
    {
        /// <summary>
        /// Outside code must use the public constructor, which requires the resource.
        /// </summary>
        protected UpdateCommunityActionTemplateInstallationResponse() {}
        public UpdateCommunityActionTemplateInstallationResponse(ActionTemplateResource actionTemplateResource)
        {
            ActionTemplateResource = actionTemplateResource;
        }

        [Required]
        public ActionTemplateResource ActionTemplateResource { get; set; }
    }
}
