/*
 * Asks to write a message into a deployment task's log within a space, with a LogCategory and the
 * correlation id that places it; all four values come through the constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Writes one message into a deployment's task log, under the log block that CorrelationId names.
/// </summary>
[MessageContract]
public class AddDeploymentTaskLogEntryCommand : ICommand<AddDeploymentTaskLogEntryCommand, AddDeploymentTaskLogEntryResponse>, ISpaceScoped
{
    protected AddDeploymentTaskLogEntryCommand()
    {
    }

    public AddDeploymentTaskLogEntryCommand(SpaceId spaceId, CorrelationId correlationId, LogCategory category, string message)
    {
        SpaceId = spaceId;
        CorrelationId = correlationId;
        Category = category;
        Message = message;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public CorrelationId CorrelationId { get; set; } = null!;

    /// <summary>
    /// An enum, so [Required] cannot see it as missing; an unset category holds the enum's zero
    /// value.
    /// </summary>
    [Required]
    public LogCategory Category { get; set; }

    [Required]
    public string Message { get; set; } = null!;
}
