/*
 * Carries a request to open a headed block under an existing task log block, addressed by space
 * and correlation id, and names CreateDeploymentTaskLogBlockResponse as its reply type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Opens a new block, with a heading, inside the task log block that CorrelationId names.
/// </summary>
[MessageContract]
public class CreateDeploymentTaskLogBlockCommand : ICommand<CreateDeploymentTaskLogBlockCommand, CreateDeploymentTaskLogBlockResponse>, ISpaceScoped
{
    /// <summary>
    /// Protected, so code outside derived types must use the constructor below, which takes all
    /// three values.
    /// </summary>
    protected CreateDeploymentTaskLogBlockCommand()
    {
    }

    public CreateDeploymentTaskLogBlockCommand(SpaceId spaceId, CorrelationId correlationId, string heading)
    {
        SpaceId = spaceId;
        CorrelationId = correlationId;
        Heading = heading;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public CorrelationId CorrelationId { get; set; } = null!;

    [Required]
    public string Heading { get; set; } = null!;
}
