using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserOnboarding;

/// <summary>
/// Once one instance has observed a space's step as enabled or complete, others can reuse that
/// result instead of running the query again.
/// </summary>
public interface IOnboardingActivityCache
{
    /// <summary>
    /// Retrieves whether other instances have observed completion/enablement, otherwise executes the predicate (queries a specific step). If the predicate is successful, adds the result to the database and returns the result.
    /// </summary>
    /// <param name="spaceId">The space for the query.</param>
    /// <param name="onboardingTaskName">The onboarding task this applies to.</param>
    /// <param name="isEnabledQueryFunc">The query to answer whether the step is considered enabled.</param>
    /// <param name="cancellationToken">The token to use for cancellation.</param>
    /// <returns>Whether the task is enabled.</returns>
    Task<bool> CacheWhenEnabled(SpaceId spaceId, string onboardingTaskName, Func<CancellationToken, Task<bool>> isEnabledQueryFunc, CancellationToken cancellationToken);

    /// <summary>
    /// Retrieves whether another instance has observed completion for the space's step, otherwise executes the predicate (queries a specific step). If the predicate is successful, adds the result to the database and returns the result.
    /// </summary>
    /// <param name="spaceId">The space for this query.</param>
    /// <param name="onboardingTaskName">The onboarding task this applies to.</param>
    /// <param name="isCompleteQueryFunc">The query to answer whether the step is considered complete.</param>
    /// <param name="cancellationToke">The token to use for cancellation.</param>
    /// <returns>Whether the task is completed.</returns>
    Task<bool> CacheWhenComplete(SpaceId spaceId, string onboardingTaskName, Func<CancellationToken, Task<bool>> isCompleteQueryFunc, CancellationToken cancellationToke);
}
