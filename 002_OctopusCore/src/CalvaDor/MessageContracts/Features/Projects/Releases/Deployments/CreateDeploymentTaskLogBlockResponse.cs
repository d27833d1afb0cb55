using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// The correlation id of the new block, to write entries into it.
/// </summary>
[MessageContract]
public class CreateDeploymentTaskLogBlockResponse
{
    protected CreateDeploymentTaskLogBlockResponse()
    {
    }

    public CreateDeploymentTaskLogBlockResponse(CorrelationId correlationId)
    {
        CorrelationId = correlationId;
    }

    [Required]
    public CorrelationId CorrelationId { get; set; } = null!;
}
