/*
 * Response contract returning a logo as a stream together with its content type.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts;

[MessageContract]
public class GetActionTemplateVersionLogoResponse
{
    /// <summary>
    /// Stores the stream as given; this contract neither reads, copies nor disposes it.
    /// </summary>
    public GetActionTemplateVersionLogoResponse(Stream image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    protected GetActionTemplateVersionLogoResponse() {}
    
    [Required]
    public Stream Image { get; set; }
    
    [Required]
    public string ContentType { get; set; }
}
