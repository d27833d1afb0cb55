/*
 * Carries an action template logo as a stream, together with the content type of its bytes, in
 * reply to GetActionTemplateLogoRequestV2.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetActionTemplateLogoResponseV2
    {
        public GetActionTemplateLogoResponseV2(Stream image, string contentType)
        {
            Image = image;
            ContentType = contentType;
        }

        protected GetActionTemplateLogoResponseV2()
        {
        }

        [Required]
        public Stream Image { get; set; }

        [Required]
        public string ContentType { get; set; }
    }
}
