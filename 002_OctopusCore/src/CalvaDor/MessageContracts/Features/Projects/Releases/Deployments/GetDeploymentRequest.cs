/*
 * Asks for a single deployment by DeploymentId alone, with no space on the message, and expects a
 * GetDeploymentResponse.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Reads one deployment by its id.
/// </summary>
[MessageContract]
public class GetDeploymentRequest : IRequest<GetDeploymentRequest, GetDeploymentResponse>
{
    /// <summary>
    /// Protected, so callers outside derived types must supply the id.
    /// </summary>
    protected GetDeploymentRequest()
    {
    }

    public GetDeploymentRequest(DeploymentId id)
    {
        Id = id;
    }

    [Required]
    public DeploymentId Id { get; set; } = null!;
}
