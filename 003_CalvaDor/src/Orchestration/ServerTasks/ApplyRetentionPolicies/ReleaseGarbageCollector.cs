/*
 * Decides, one release per call, whether retention keeps or deletes it. Forever and default
 * policies keep everything, and any policy that is not count-based throws. An Items policy keeps
 * the first N releases seen for each channel and deployment target, counting across calls in
 * ReleasesKept, so the order of calls decides which releases survive. Any other unit compares the
 * assembly date with a cutoff in days, fixed when the collector was built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Lifecycles.Retention;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public class ReleaseGarbageCollector : IReleaseGarbageCollector
{
    /// <summary>
    /// Captured once in the constructor, so every age check made by one instance uses the same
    /// current time.
    /// </summary>
    readonly DateTimeOffset startingPoint;

    internal DateTimeFormatInfo DateTimeFormatter = DateTimeFormatInfo.CurrentInfo;

    public ReleaseGarbageCollector(IClock clock)
    {
        startingPoint = clock.GetUtcTime();

        ReleasesKept = new Dictionary<string, HashSet<ReleaseId>>();
    }

    /// <summary>
    /// Maps each key from GetKeys to the release ids already kept under it, which is how the count
    /// carries over from one Next call to the next.
    /// </summary>
    public Dictionary<string, HashSet<ReleaseId>> ReleasesKept { get; set; }

    public ReleaseRetentionVerdict Next(Release release, List<string> environmentsDeployedTo, ReleaseRetentionPolicy period, out string reason)
    {
        if (period is ForeverReleaseRetentionPolicy or DefaultReleaseRetentionPolicy)
        {
            reason = "Keep all releases";
            return ReleaseRetentionVerdict.Keep;
        }

        var countPolicy = period as CountBasedReleaseRetentionPolicy;
        if (countPolicy == null)
            throw new InvalidOperationException($"The retention period {period} is not supported");

        if (countPolicy.Unit == RetentionPolicyUnit.Items)
        {
            var keys = GetKeys(release, environmentsDeployedTo);

            // A release survives if any one of its keys still has room. Every key is visited so
            // the reason covers them all, and each key with room uses up a slot.
            var canKeep = false;
            var reasons = new List<string>();
            foreach (var key in keys)
            {
                string releaseReason;
                if (CanKeep(key, release, countPolicy, out releaseReason))
                {
                    reasons.Add(releaseReason);
                    canKeep = true;
                    continue;
                }

                reasons.Add(releaseReason);
            }

            reason = string.Join("; ", reasons);

            if (!canKeep)
            {
                return ReleaseRetentionVerdict.Delete;
            }

            return ReleaseRetentionVerdict.Keep;
        }

        // Example: with QuantityToKeep 30 and a starting point of 1 May, the cutoff is 31 days
        // back, on 31 March, so only releases assembled after that date are kept.
        var ageLimit = startingPoint.AddDays(-countPolicy.QuantityToKeep - 1);

        reason =
            $"Assembled on {release.Assembled.Date.ToString("d", DateTimeFormatter)}; releases created after {ageLimit.Date.ToString("d", DateTimeFormatter)} will be kept.";

        return release.Assembled.Date > ageLimit.Date
            ? ReleaseRetentionVerdict.Keep
            : ReleaseRetentionVerdict.Delete;
    }

    bool CanKeep(string key, Release release, CountBasedReleaseRetentionPolicy policy, out string reason)
    {
        if (!ReleasesKept.ContainsKey(key))
            ReleasesKept[key] = new HashSet<ReleaseId>();

        var currentKeeperCount = ReleasesKept[key];

        // Drops the channel id before the first '|', so the reason shows only the deployment part.
        var keyDescription = string.Join("", key.Split('|').Skip(1));

        // With QuantityToKeep 2, the third release seen for a key finds two already kept and is
        // refused.
        if (currentKeeperCount.Count < policy.QuantityToKeep)
        {
            reason = $"{keyDescription}, kept so far = {currentKeeperCount.Count}";

            ReleasesKept[key].Add(release.Id);

            return true;
        }

        reason = $"{keyDescription}, but {currentKeeperCount.Count} of {policy.QuantityToKeep} have been kept";

        return false;
    }

    HashSet<string> GetKeys(Release release, List<string> environmentsDeployedTo)
    {
        // The set ignores case, so environment names that differ only in case share one slot. A
        // release with no deployments falls under its channel's Undeployed key.
        return new HashSet<string>(environmentsDeployedTo.Count > 0
            ? environmentsDeployedTo.Select(d => "" + release.ChannelId + "|Deployed to: " + d).ToArray()
            : [$"{release.ChannelId}|Undeployed"], StringComparer.OrdinalIgnoreCase);
    }
}
