using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// The input schema of the step package, with its content type.
/// </summary>
[MessageContract]
public class GetStepInputSchemaResponse
{
    protected GetStepInputSchemaResponse()
    {
    }

    public GetStepInputSchemaResponse(string content, string contentType)
    {
        Content = content;
        ContentType = contentType;
    }

    [Required]
    public string Content { get; set; } = default!;

    [Required]
    public string ContentType { get; set; } = default!;
}
