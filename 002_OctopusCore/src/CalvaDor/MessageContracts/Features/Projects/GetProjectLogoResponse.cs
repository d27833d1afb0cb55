/*
 * Returns a logo image as raw bytes plus the content type string that describes them, both set
 * together by the constructor.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// The logo's bytes and their content type.
/// </summary>
[MessageContract]
public class GetProjectLogoResponse
{
    protected GetProjectLogoResponse()
    {
    }

    public GetProjectLogoResponse(byte[] image, string contentType)
    {
        Image = image;
        ContentType = contentType;
    }

    /// <summary>
    /// The array passed in is stored as is, not copied.
    /// </summary>
    [Required]
    public byte[] Image { get; set; } = null!;

    [Required]
    public string ContentType { get; set; } = null!;
}
