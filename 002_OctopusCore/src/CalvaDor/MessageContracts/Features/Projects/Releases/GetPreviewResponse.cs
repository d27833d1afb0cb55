/*
 * Wraps one DeploymentPreviewResource as a reply message.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Wraps the deployment preview.
/// </summary>
[MessageContract]
public class GetPreviewResponse
{
    protected GetPreviewResponse()
    {
    }

    public GetPreviewResponse(DeploymentPreviewResource resource)
    {
        Resource = resource;
    }

    /// <summary>
    /// Null until set when the protected constructor is used.
    /// </summary>
    [Required]
    public DeploymentPreviewResource Resource { get; set; } = null!;
}
