/*
 * Hands back a logo as a stream together with its content type. The response only holds the stream
 * it is given; it neither reads nor disposes it.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace CalvaDor.MessageContracts.Features.Tenants;

/// <summary>
/// The logo's bytes and their content type.
/// </summary>
[MessageContract]
public class GetTenantLogoResponse
{
    protected GetTenantLogoResponse()
    {
    }

    public GetTenantLogoResponse(Stream image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    [Required]
    public Stream Image { get; set; } = default!;

    [Required]
    public string ContentType { get; set; } = default!;
}
