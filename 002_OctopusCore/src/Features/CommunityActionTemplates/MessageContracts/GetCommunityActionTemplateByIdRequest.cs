/*
 * Request for one community action template, keyed by a plain string id rather than the typed id
 * used by the install and update commands.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplateByIdRequest : IRequest<GetCommunityActionTemplateByIdRequest, GetCommunityActionTemplateByIdResponse>
    {
        protected GetCommunityActionTemplateByIdRequest() { }
        public GetCommunityActionTemplateByIdRequest(string id)
        {
            Id = id;
        }

        [Required]
        public string Id { get; set; }
    }
}
