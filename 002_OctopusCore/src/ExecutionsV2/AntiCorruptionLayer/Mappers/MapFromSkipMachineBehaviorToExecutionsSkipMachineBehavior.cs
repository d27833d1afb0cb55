/*
 * Translates the message contract skip machine behaviour to the executions service bus enum with
 * the same name, and the fully qualified names tell the two apart. Unhandled values throw
 * InvalidOperationException naming both.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromSkipMachineBehaviorToExecutionsSkipMachineBehavior
{
    public static SkipMachineBehavior Map(CalvaDor.MessageContracts.Features.Projects.SkipMachineBehavior skipMachineBehavior)
    {
        return skipMachineBehavior switch
        {
            CalvaDor.MessageContracts.Features.Projects.SkipMachineBehavior.None => SkipMachineBehavior.None,
            CalvaDor.MessageContracts.Features.Projects.SkipMachineBehavior.SkipUnavailableMachines => SkipMachineBehavior.SkipUnavailableMachines,
            _ => throw new InvalidOperationException($"Unable to map {skipMachineBehavior} to {nameof(SkipMachineBehavior)}")
        };
    }
}
