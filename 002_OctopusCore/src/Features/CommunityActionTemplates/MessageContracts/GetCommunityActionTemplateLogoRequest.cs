/*
 * Request for the logo image of a community action template. The template is identified by a plain
 * string id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplateLogoRequest : IRequest<GetCommunityActionTemplateLogoRequest, GetCommunityActionTemplateLogoResponse>
    {
        protected GetCommunityActionTemplateLogoRequest() { }
        public GetCommunityActionTemplateLogoRequest(string id)
        {
            Id = id;
        }

        [Required]
        public string Id { get; set; }
    }
}
