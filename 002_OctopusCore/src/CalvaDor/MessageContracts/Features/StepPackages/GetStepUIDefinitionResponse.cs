using System.ComponentModel.DataAnnotations;
using System.IO;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// The user interface script of the step package, with its content type.
/// </summary>
[MessageContract]
public class GetStepUIDefinitionResponse
{
    protected GetStepUIDefinitionResponse()
    {
    }

    public GetStepUIDefinitionResponse(Stream content, string contentType)
    {
        Content = content;
        ContentType = contentType;
    }

    [Required]
    public Stream Content { get; set; } = default!;

    [Required]
    public string ContentType { get; set; } = default!;
}
