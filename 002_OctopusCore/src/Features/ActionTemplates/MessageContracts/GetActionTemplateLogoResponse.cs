/*
 * Carries an action template logo as a stream, together with the content type of its bytes, in
 * reply to GetActionTemplateLogoRequest.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateLogoResponse
    {
        public GetActionTemplateLogoResponse(Stream image, string contentType)
        {
            Image = image;
            ContentType = contentType;
        }

        protected GetActionTemplateLogoResponse()
        {
        }

        [Required]
        public Stream Image { get; set; }

        [Required]
        public string ContentType { get; set; }
    }
}
