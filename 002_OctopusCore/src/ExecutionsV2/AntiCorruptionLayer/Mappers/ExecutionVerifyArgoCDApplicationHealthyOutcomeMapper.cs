/*
 * Converts an Argo CD health-check outcome between the contract enum and a string in both
 * directions. Member names serve as the strings, so Synced, Superseded and Timeout round-trip
 * through the two overloads.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class ExecutionVerifyArgoCDApplicationHealthyOutcomeMapper
{
    /// <summary>
    /// Matching is exact and case-sensitive; null, empty or unknown text such as "synced" gives
    /// None instead of throwing.
    /// </summary>
    public static ExecutionVerifyArgoCDApplicationHealthyOutcome Map(string? value) => value switch
    {
        nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Synced) => ExecutionVerifyArgoCDApplicationHealthyOutcome.Synced,
        nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded) => ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded,
        nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Timeout) => ExecutionVerifyArgoCDApplicationHealthyOutcome.Timeout,
        _ => ExecutionVerifyArgoCDApplicationHealthyOutcome.None
    };

    /// <summary>
    /// Every other value, None included, becomes null, which the string overload maps back to None.
    /// </summary>
    public static string? Map(ExecutionVerifyArgoCDApplicationHealthyOutcome value) => value switch
    {
        ExecutionVerifyArgoCDApplicationHealthyOutcome.Synced => nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Synced),
        ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded => nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Superseded),
        ExecutionVerifyArgoCDApplicationHealthyOutcome.Timeout => nameof(ExecutionVerifyArgoCDApplicationHealthyOutcome.Timeout),
        _ => null
    };
}
