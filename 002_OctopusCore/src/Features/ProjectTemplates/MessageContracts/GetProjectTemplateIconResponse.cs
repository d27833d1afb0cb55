/*
 * Returns a template icon as an image stream along with the content type that describes it, both
 * marked [Required] for DataAnnotations validation.
 */
#nullable disable
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ProjectTemplates.MessageContracts;

[Experimental]
public class GetProjectTemplateIconResponse : IResponse
{
    public GetProjectTemplateIconResponse(Stream image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    protected GetProjectTemplateIconResponse()
    {
    }

    [Required]
    public Stream Image { get; set; }

    [Required]
    public string ContentType { get; set; }
}
