using System;
using System.Collections.Concurrent;

namespace CalvaDor.Web.Api.Actions.Onboarding
{
    /// <summary>
    /// Caches only true answers per (space, task name), so a task that becomes enabled or complete
    /// stays that way without re-querying, while false answers are re-queried on every call.
    /// </summary>
    public class OnboardingActivityCache : IOnboardingActivityCache
    {
        private readonly ConcurrentDictionary<(string, string), bool> enableValuesDictionary;
        private readonly ConcurrentDictionary<(string, string), bool> completeValuesDictionary;

        public OnboardingActivityCache()
        {
            enableValuesDictionary = new ConcurrentDictionary<(string, string), bool>();
            completeValuesDictionary = new ConcurrentDictionary<(string, string), bool>();
        }

        // This method is thread-safe
        public bool CacheWhenEnabled(string spaceId, string onboardingTaskName, Func<bool> isEnabledQueryFunc) =>
            CacheWhenTrue(enableValuesDictionary, spaceId, onboardingTaskName, isEnabledQueryFunc);

        // This method is thread-safe
        public bool CacheWhenComplete(string spaceId, string onboardingTaskName, Func<bool> isCompleteQueryFunc) =>
            CacheWhenTrue(completeValuesDictionary, spaceId, onboardingTaskName, isCompleteQueryFunc);

        // This method is thread-safe
        private static bool CacheWhenTrue(ConcurrentDictionary<(string, string), bool> dict,
                                          string spaceId,
                                          string onboardingTaskName,
                                          Func<bool> queryFunc)
        {
            // A key present in the cache always means true, so the stored bool value is never
            // read.
            if (Contains(dict, spaceId, onboardingTaskName))
                return true;

            // The query runs outside any lock, so concurrent callers for the same key may each run
            // it before one of them caches the result.
            var isResultTrue = queryFunc();

            // If the result is true, add it to cache. It won't matter if multiple threads are using 'Add'.
            if (isResultTrue)
            {
                Add(dict, spaceId, onboardingTaskName);
                return true;
            }

            return false;
        }

        // 'Add' is thread safe. There are no side-effects if two separate threads use 'Add' at the same time.
        private static void Add(ConcurrentDictionary<(string, string), bool> dict, string spaceId, string onboardingTaskName) =>
            dict.TryAdd((spaceId, onboardingTaskName), true);

        // 'TryGetValue' is thread safe.
        private static bool Contains(ConcurrentDictionary<(string, string), bool> dict, string spaceId, string onboardingTaskName) =>
            dict.TryGetValue((spaceId, onboardingTaskName), out _);
    }
}
