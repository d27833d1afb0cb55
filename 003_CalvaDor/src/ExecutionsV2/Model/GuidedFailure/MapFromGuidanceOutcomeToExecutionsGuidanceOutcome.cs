/*
 * Translates a guidance outcome from the server-task message contracts into the matching
 * executions-side outcome, one arm per named value, so the executions model never depends on the
 * contract enum directly.
 */
using System;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.GuidedFailure
{
    public class MapFromGuidanceOutcomeToExecutionsGuidanceOutcome
    {
        public static ExecutionsGuidanceOutcome Map(GuidanceOutcome outcome)
        {
            return outcome switch
            {
                GuidanceOutcome.Abort => ExecutionsGuidanceOutcome.Abort,
                GuidanceOutcome.Excluded => ExecutionsGuidanceOutcome.Excluded,
                GuidanceOutcome.Rerun => ExecutionsGuidanceOutcome.Rerun,
                GuidanceOutcome.Resolved => ExecutionsGuidanceOutcome.Resolved,
                _ => throw new ArgumentOutOfRangeException(nameof(outcome), outcome, $"Invalid GuidanceOutcome value: '{outcome}'")
            };
        }
    }
}
