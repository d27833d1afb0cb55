using System.ComponentModel.DataAnnotations;
using System.IO;

namespace CalvaDor.MessageContracts.Features.StepPackages;

/// <summary>
/// The logo of the step package, with its content type; the stream belongs to the response.
/// </summary>
[MessageContract]
public class GetLogoResponse
{
    protected GetLogoResponse()
    {
    }

    public GetLogoResponse(Stream logo, string contentType)
    {
        Logo = logo;
        ContentType = contentType;
    }

    [Required]
    public Stream Logo { get; set; } = default!;

    [Required]
    public string ContentType { get; set; } = default!;
}
