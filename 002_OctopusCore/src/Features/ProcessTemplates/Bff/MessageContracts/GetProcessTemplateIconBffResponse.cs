/*
 * Response pairing an image stream with its content type. The shown handler always sets SVG,
 * whether the data comes from the template icon or the built-in logo.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;

public class GetProcessTemplateIconBffResponse : IResponse
{
    public GetProcessTemplateIconBffResponse(Stream image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    protected GetProcessTemplateIconBffResponse()
    {
    }

    [Required] public Stream Image { get; set; }
    [Required] public string ContentType { get; set; }
}
