/*
 * Response holding a resource collection of community action templates, the page produced for a
 * list request.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplatesResponse
    {
        /// <summary>
        /// Outside code must use the public constructor, which requires the collection.
        /// </summary>
        protected GetCommunityActionTemplatesResponse() { }

        public GetCommunityActionTemplatesResponse(ResourceCollection<CommunityActionTemplateResource> communityActionTemplates)
        {
            this.CommunityActionTemplates = communityActionTemplates;
        }

        [Required]
        public ResourceCollection<CommunityActionTemplateResource> CommunityActionTemplates { get; set; }
    }
}
