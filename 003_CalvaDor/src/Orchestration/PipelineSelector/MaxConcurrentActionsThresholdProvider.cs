/*
 * Chooses the cap on concurrent actions from three toggles, checked from most to least permissive,
 * so the highest enabled tier wins; with none enabled the cap is 1.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IMaxConcurrentActionsThresholdProvider
{
    Task<int> GetMaxConcurrentActionsThreshold(CancellationToken cancellationToken);
}

public class MaxConcurrentActionsThresholdProvider(
    EepsAllowUpToFiveConcurrentActionsFeatureToggle allowUpToFiveConcurrentActionsFeatureToggle,
    EepsAllowUpToTenConcurrentActionsFeatureToggle allowUpToTenConcurrentActionsFeatureToggle,
    EepsAllowUnlimitedConcurrentActionsFeatureToggle allowUnlimitedConcurrentActionsFeatureToggle)
    : IMaxConcurrentActionsThresholdProvider
{
    public const int FiveMaxConcurrentActions = 5;
    public const int TenMaxConcurrentActions = 10;
    public const int DefaultMaxConcurrentActions = 1;
    /// <summary>
    /// Unlimited is expressed as int.MaxValue, so any count compared against it stays under the
    /// cap.
    /// </summary>
    public const int UnlimitedMaxConcurrentActions = int.MaxValue;

    public async Task<int> GetMaxConcurrentActionsThreshold(CancellationToken cancellationToken)
    {
        // Toggles are awaited one at a time and checking stops at the first enabled one. Example:
        // with the ten and five toggles both on, this check fails, the ten check returns 10, and
        // the five toggle is never queried.
        if (await allowUnlimitedConcurrentActionsFeatureToggle.IsEnabled(cancellationToken))
            return UnlimitedMaxConcurrentActions;

        if (await allowUpToTenConcurrentActionsFeatureToggle.IsEnabled(cancellationToken))
            return TenMaxConcurrentActions;
        
        if (await allowUpToFiveConcurrentActionsFeatureToggle.IsEnabled(cancellationToken))
            return FiveMaxConcurrentActions;

        return DefaultMaxConcurrentActions;
    }
}
