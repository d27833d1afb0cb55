using System.ComponentModel.DataAnnotations;
using System.IO;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// The source map of the step package's user interface script, with its content type.
/// </summary>
[MessageContract]
public class GetStepUIMapDefinitionResponse
{
    protected GetStepUIMapDefinitionResponse()
    {
    }

    public GetStepUIMapDefinitionResponse(Stream content, string contentType)
    {
        Content = content;
        ContentType = contentType;
    }

    [Required]
    public Stream Content { get; set; } = default!;

    [Required]
    public string ContentType { get; set; } = default!;
}
