/*
 * Response carrying the single community action template resource that was looked up by id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplateByIdResponse
    {
        /// <summary>
        /// Outside code must use the public constructor, which requires the resource.
        /// </summary>
        protected GetCommunityActionTemplateByIdResponse() {}
        public GetCommunityActionTemplateByIdResponse(CommunityActionTemplateResource communityActionTemplate)
        {
            CommunityActionTemplate = communityActionTemplate;
        }

        [Required]
        public CommunityActionTemplateResource CommunityActionTemplate { get; set; }
    }
}
