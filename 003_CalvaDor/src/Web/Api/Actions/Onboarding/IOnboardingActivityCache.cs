/*
 * Both methods take a space id, an onboarding task name and a Func<bool>, so the implementation
 * decides when to call the query and what to keep of its answer.
 */
using System;

namespace CalvaDor.Web.Api.Actions.Onboarding
{
    public interface IOnboardingActivityCache
    {
        bool CacheWhenEnabled(string spaceId, string onboardingTaskName, Func<bool> isEnabledQueryFunc);
        bool CacheWhenComplete(string spaceId, string onboardingTaskName, Func<bool> isCompleteQueryFunc);
    }
}
