/*
 * Defines a command that names one item by space and string id and returns a
 * SubmitInterruptionResponse through its ICommand type arguments. The constructor fills only the
 * two required values, and the four optional text fields stay null until set.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class SubmitInterruptionCommand : ICommand<SubmitInterruptionCommand, SubmitInterruptionResponse>
{
    protected SubmitInterruptionCommand()
    {
    }

    public SubmitInterruptionCommand(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public string Id { get; set; }
    [Optional] public string? Result { get; set; }
    [Optional] public string? Guidance { get; set; }
    [Optional] public string? Instructions { get; set; }
    [Optional] public string? Notes { get; set; }
}
