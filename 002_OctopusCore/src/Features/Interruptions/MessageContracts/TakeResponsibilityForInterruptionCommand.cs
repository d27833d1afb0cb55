/*
 * Defines a command naming one item by space and string id, linked through its ICommand type
 * arguments to TakeResponsibilityForInterruptionResponse. It carries no user, because the handler
 * takes the user from the current principal.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Interruptions.MessageContracts;

[MessageContract]
public class TakeResponsibilityForInterruptionCommand : ICommand<TakeResponsibilityForInterruptionCommand, TakeResponsibilityForInterruptionResponse>
{
    protected TakeResponsibilityForInterruptionCommand()
    {
    }

    public TakeResponsibilityForInterruptionCommand(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required] public SpaceId SpaceId { get; set; }
    [Required] public string Id { get; set; }
}
