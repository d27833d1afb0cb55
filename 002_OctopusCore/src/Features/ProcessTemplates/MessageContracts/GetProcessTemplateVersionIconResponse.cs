/*
 * The reply to an icon request: the image as a Stream plus its content type string. Nothing in
 * this type disposes the stream.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.MessageContracts
{
    [MessageContract]
    public class GetProcessTemplateVersionIconResponse
    {
        public GetProcessTemplateVersionIconResponse(System.IO.Stream image, string contentType)
        {
            Image = image;
            ContentType = contentType;
        }

        protected GetProcessTemplateVersionIconResponse() { }

        [Required]
        public System.IO.Stream? Image { get; set; }
        [Required]
        public string? ContentType { get; set; }
    }
}
