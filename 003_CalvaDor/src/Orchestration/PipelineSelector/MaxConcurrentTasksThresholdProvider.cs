/*
 * Chooses the cap on concurrently running tasks from seven toggles, each naming a tier. The tiers
 * are checked from unlimited down to ten, so the most permissive enabled tier wins whatever lower
 * tiers say. When no toggle is enabled the cap falls back to five.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.PipelineSelector;

public interface IMaxConcurrentTasksThresholdProvider
{
    Task<int> GetMaxConcurrentTasksThreshold(CancellationToken cancellationToken);
}

public class MaxConcurrentTasksThresholdProvider(
    EepsAllowUnlimitedConcurrentTasksFeatureToggle eepsAllowUnlimitedConcurrentTasksFeatureToggle,
    EepsAllowUpToOneHundredSixtyConcurrentTasksFeatureToggle eepsAllowUpToOneHundredSixtyConcurrentTasksFeatureToggle,
    EepsAllowUpToEightyConcurrentTasksFeatureToggle eepsAllowUpToEightyConcurrentTasksFeatureToggle,
    EepsAllowUpToFortyConcurrentTasksFeatureToggle eepsAllowUpToFortyConcurrentTasksFeatureToggle,
    EepsAllowUpToTwentyConcurrentTasksFeatureToggle eepsAllowUpToTwentyConcurrentTasksFeatureToggle,
    EepsAllowUpToFifteenConcurrentTasksFeatureToggle eepsAllowUpToFifteenConcurrentTasksFeatureToggle,
    EepsAllowUpToTenConcurrentTasksFeatureToggle eepsAllowUpToTenConcurrentTasksFeatureToggle)
    : IMaxConcurrentTasksThresholdProvider
{
    /// <summary>
    /// The fallback of 5 sits below every toggle tier, so enabling any toggle can only raise the
    /// cap.
    /// </summary>
    public const int DefaultMaxConcurrentTasks = 5;
    public const int TenMaxConcurrentTasks = 10;
    public const int FifteenMaxConcurrentTasks = 15;
    public const int TwentyMaxConcurrentTasks = 20;
    public const int FortyMaxConcurrentTasks = 40;
    public const int EightyMaxConcurrentTasks = 80;
    public const int OneHundredSixtyMaxConcurrentTasks = 160;
    /// <summary>
    /// int.MaxValue serves as "unlimited", so no realistic task count reaches it.
    /// </summary>
    public const int UnlimitedMaxConcurrentTasks = int.MaxValue;

    public async Task<int> GetMaxConcurrentTasksThreshold(CancellationToken cancellationToken)
    {
        // Each toggle is awaited in turn and later ones are skipped after a match. Example: with
        // the forty and fifteen toggles on, the unlimited, 160 and 80 checks fail, 40 is returned,
        // and fifteen is never read.
        if (await eepsAllowUnlimitedConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return UnlimitedMaxConcurrentTasks;

        if (await eepsAllowUpToOneHundredSixtyConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return OneHundredSixtyMaxConcurrentTasks;

        if (await eepsAllowUpToEightyConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return EightyMaxConcurrentTasks;

        if (await eepsAllowUpToFortyConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return FortyMaxConcurrentTasks;

        if (await eepsAllowUpToTwentyConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return TwentyMaxConcurrentTasks;

        if (await eepsAllowUpToFifteenConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return FifteenMaxConcurrentTasks;

        if (await eepsAllowUpToTenConcurrentTasksFeatureToggle.IsEnabled(cancellationToken))
            return TenMaxConcurrentTasks;

        return DefaultMaxConcurrentTasks;
    }
}
