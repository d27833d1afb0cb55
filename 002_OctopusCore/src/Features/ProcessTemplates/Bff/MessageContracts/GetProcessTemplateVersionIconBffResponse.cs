/*
 * Response returning icon image data as a Stream together with a content type string that tells
 * the receiver how to read the bytes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateVersionIconBffResponse : IResponse
{
    public GetProcessTemplateVersionIconBffResponse(Stream image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    protected GetProcessTemplateVersionIconBffResponse()
    {
    }

    [Required]
    public Stream Image { get; set; }
    [Required]
    public string ContentType { get; set; }
}
