/*
 * Remembers, per space and onboarding task name, which checks have once returned true, so later
 * calls skip the query. Enabled and complete results live in separate dictionaries but share one
 * helper. Only true results are stored, so a false result is queried again on every call, and
 * nothing is ever removed, so a stored true lasts as long as the cache instance.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserOnboarding
{
    public class OnboardingActivityCache : IOnboardingActivityCache
    {
        /// <summary>
        /// Keys are a space id and task name pair; the name part compares with ordinal,
        /// case-sensitive string equality.
        /// </summary>
        readonly ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool> enableValuesDictionary;
        readonly ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool> completeValuesDictionary;

        public OnboardingActivityCache()
        {
            enableValuesDictionary = new ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool>();
            completeValuesDictionary = new ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool>();
        }

        public async Task<bool> CacheWhenEnabled(SpaceId spaceId, string onboardingTaskName, Func<CancellationToken, Task<bool>> isEnabledQueryFunc, CancellationToken cancellationToken)
        {
            return await CacheWhenTrue(enableValuesDictionary, spaceId, onboardingTaskName, isEnabledQueryFunc, cancellationToken);
        }

        /// <summary>
        /// The contains check and the add are separate steps, so concurrent callers for the same
        /// key may each run the query; TryAdd then keeps the first entry and ignores the rest.
        /// </summary>
        static async Task<bool> CacheWhenTrue(ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool> dict, SpaceId spaceId, string onboardingTaskName, Func<CancellationToken, Task<bool>> queryFunc, CancellationToken cancellationToken)
        {
            if (Contains(dict, spaceId, onboardingTaskName))
                return true;

            var isOnboardingTaskComplete = await queryFunc(cancellationToken);
            if (isOnboardingTaskComplete)
                Add(dict, spaceId, onboardingTaskName);

            return isOnboardingTaskComplete;
        }

        static void Add(ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool> dict, SpaceId spaceId, string onboardingTaskName)
        {
            dict.TryAdd((spaceId, onboardingTaskName), true);
        }

        /// <summary>
        /// TryGetValue leaves value false for a missing key, so an absent key reads as not cached.
        /// </summary>
        static bool Contains(ConcurrentDictionary<(SpaceId SpaceId, string OnboardingTaskName), bool> dict, SpaceId spaceId, string onboardingTaskName)
        {
            dict.TryGetValue((spaceId, onboardingTaskName), out var value);
            return value;
        }

        public async Task<bool> CacheWhenComplete(SpaceId spaceId, string onboardingTaskName, Func<CancellationToken, Task<bool>> isCompleteQueryFunc, CancellationToken cancellationToken)
        {
            return await CacheWhenTrue(completeValuesDictionary, spaceId, onboardingTaskName, isCompleteQueryFunc, cancellationToken);
        }
    }
}
