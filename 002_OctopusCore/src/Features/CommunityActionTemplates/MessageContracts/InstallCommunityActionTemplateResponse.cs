/*
 * Response returning the action template resource that results from installing a community action
 * template.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class InstallCommunityActionTemplateResponse
    {
        /// <summary>
        /// Outside code must go through the public constructor, which requires the resource.
        /// </summary>
        protected InstallCommunityActionTemplateResponse() {}
        public InstallCommunityActionTemplateResponse(ActionTemplateResource actionTemplateResource)
        {
            ActionTemplateResource = actionTemplateResource;
        }

        [Required]
        public ActionTemplateResource ActionTemplateResource { get; set; }
    }
}
