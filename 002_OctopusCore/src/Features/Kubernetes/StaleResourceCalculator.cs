using NodaTime;

namespace Octopus.Core.Features.Kubernetes;

public static class StaleResourceCalculator
{
    // If we don't see a KubernetesStepStatus update in this duration, today we're assuming KLOS doesn't have this deployment
    // This value is very important in terms of how quickly we can actually make progress in a kubernetes step
    public static readonly Duration StaleThreshold = Duration.FromMinutes(10);

    /// <summary>
    /// This could happen, for example, if the agent is down. Given this is a known scenario, we stop polling
    /// its status and unblock kubernetes steps.
    /// </summary>
    public static bool IsStaleResource(Instant now, Instant? lastUpdated)
    {
        // With no recorded update there is nothing to age, so the resource is never treated as
        // stale.
        if (lastUpdated.HasValue)
        {
            var currentDuration = now - lastUpdated.Value;
            // The boundary is inclusive: exactly ten minutes since the last update counts as
            // stale. For example, an update at 10:00 is stale at 10:10.
            return currentDuration >= StaleThreshold;
        }

        return false;
    }
}
