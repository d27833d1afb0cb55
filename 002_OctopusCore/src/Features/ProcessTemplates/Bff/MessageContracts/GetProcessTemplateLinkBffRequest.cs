/*
 * Request and response contracts for looking up a link to a process template at a given Git ref.
 * The request carries the slug and the ref, and the response carries an optional link string.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateLinkBffRequest : IRequest<GetProcessTemplateLinkBffRequest, GetProcessTemplateLinkBffResponse>
    {
        public GetProcessTemplateLinkBffRequest(string slug, GitUnknownRef gitRef)
        {
            Slug = slug;
            GitRef = gitRef;
        }

        /// <summary>
        /// Protected and parameterless so serialisers can build the object and then set its
        /// required properties.
        /// </summary>
        protected GetProcessTemplateLinkBffRequest()
        {
        } // For serialisation

        [Required] public string Slug { get; set; }

        [Required] public GitUnknownRef GitRef { get; set; }
    }

    [MessageContract]
    public class GetProcessTemplateLinkBffResponse
    {
        public GetProcessTemplateLinkBffResponse()
        {
        }

        public GetProcessTemplateLinkBffResponse(string link)
        {
            Link = link;
        }


        /// <summary>
        /// Optional, so a response may have no link; the parameterless constructor leaves it null.
        /// </summary>
        [Optional]
        public string Link { get; set; }
    }
}
