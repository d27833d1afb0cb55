/*
 * Translates a core guidance outcome to the executions outcome with the same name, one for one.
 */
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public static class MapFromGuidanceOutcomeToExecutionsGuidanceOutcome
{
    public static ExecutionsGuidanceOutcome Map(GuidanceOutcome outcome)
    {
        // A value outside the four handled cases throws ArgumentOutOfRangeException naming the
        // parameter, so a new enum member needs a case here.
        return outcome switch
        {
            GuidanceOutcome.Resolved => ExecutionsGuidanceOutcome.Resolved,
            GuidanceOutcome.Abort => ExecutionsGuidanceOutcome.Abort,
            GuidanceOutcome.Rollback => ExecutionsGuidanceOutcome.Rollback,
            GuidanceOutcome.Restart => ExecutionsGuidanceOutcome.Restart,
            _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, null)
        };
    }
}
