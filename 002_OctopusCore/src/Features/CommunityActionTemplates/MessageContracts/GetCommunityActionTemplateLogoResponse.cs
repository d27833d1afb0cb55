/*
 * Response that returns a logo as a raw stream together with the content type describing its
 * bytes.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class GetCommunityActionTemplateLogoResponse
    {
        /// <summary>
        /// The stream and content type travel together, so a receiver can label the bytes correctly
        /// without inspecting them.
        /// </summary>
        public GetCommunityActionTemplateLogoResponse(Stream imageStream, string contentType)
        {
            ImageStream = imageStream;
            ContentType = contentType;
        }

        protected GetCommunityActionTemplateLogoResponse() { }

        [Required]
        public Stream ImageStream { get; set; }
        [Required]
        public string ContentType { get; set; }
    }
}
