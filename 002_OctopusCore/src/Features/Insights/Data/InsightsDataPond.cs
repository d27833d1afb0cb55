/*
 * Turns raw deployments and releases into per-stream metrics, then offers views cut down by user
 * visibility and a start time. The constructor groups deployments into streams keyed by project,
 * channel, environment and tenant. It pairs each deployment with its release from the same channel
 * and runs the lead-time, time-since-previous-success and time-to-recovery calculators on each
 * whole stream. Visibility and the start cutoff are applied only after that, so the calculators
 * see hidden and earlier deployments too.
 */
using System.Collections.Generic;
using System.Linq;
using NodaTime;
using Octopus.Core.Features.Insights.Calculators;
using Octopus.Core.Model.Insights;

namespace Octopus.Core.Features.Insights.Data;

public class InsightsDataPond
{
    public InsightsDataPond(Instant start,
        Instant now,
        IReadOnlyList<InsightsDeployment> deployments,
        IReadOnlyList<InsightsRelease> releases,
        DocumentsTheUserCanSee documentsTheUserCanSee)
    {
        Now = now;
        Streams = CreateAndCalculateStreams(deployments, releases);
        Releases = releases;
        DocumentsTheUserCanSee = documentsTheUserCanSee;

        // Spans every stream, ignoring both visibility and the start cutoff.
        AllDeployments = Streams.SelectMany(s => s.Deployments).ToArray();

        // Visible streams are rebuilt to keep only deployments that have a release version and
        // completed at or after start, while LowestUndeployedRelease is carried over unchanged.
        AllStreamsTheUserCanSee = Streams.Where(DocumentsTheUserCanSee.CanSee)
            .Select(s => new InsightsDeploymentStream(
                s.ProjectId, 
                s.ChannelId, 
                s.EnvironmentId, 
                s.TenantId, 
                s.Deployments
                    .Where(d => d.ReleaseVersion != null && d.CompletedTime >= start)
                    .ToArray(),
                s.LowestUndeployedRelease))
            .ToArray();
        
        // These filters repeat the ones already applied to the visible streams, so this is the
        // same set of deployments, flattened.
        AllDeploymentsInTimePeriodTheUserCanSee = AllStreamsTheUserCanSee
            .SelectMany(s => s.Deployments)
            .Where(d => d.ReleaseVersion != null)
            .Where(d => d.CompletedTime >= start )
            .ToArray();
    }

    public Instant Now { get; }
    public IEnumerable<InsightsDeploymentStream> AllStreamsTheUserCanSee { get; set; }
    public IReadOnlyList<InsightsDeploymentWithMetrics> AllDeployments { get; }
    public IReadOnlyList<InsightsDeploymentWithMetrics> AllDeploymentsInTimePeriodTheUserCanSee { get; }
    public IReadOnlyCollection<InsightsDeploymentStream> Streams { get; }
    public IReadOnlyList<InsightsRelease> Releases { get; }
    public DocumentsTheUserCanSee DocumentsTheUserCanSee { get; }

    static IReadOnlyList<InsightsDeploymentStream> CreateAndCalculateStreams(
        IReadOnlyList<InsightsDeployment> deployments,
        IReadOnlyList<InsightsRelease> releases)
    {
        var releasesByChannel = releases.ToLookup(r => r.ChannelId);

        var streams = deployments.GroupBy(d => (d.ProjectId, d.ChannelId, d.EnvironmentId, d.TenantId))
            .Select(group =>
            {
                // Releases are matched by channel only, so a deployment whose release sits in
                // another channel ends up with no release.
                var releasesInChannel = releasesByChannel[group.Key.ChannelId].ToArray();
                // ToDictionary throws if two releases in one channel share an Id.
                var releasesMap = releasesInChannel.ToDictionary(r => r.Id);

                var deploymentsWithMetrics = group.Select(
                        d =>
                        {
                            // When the id is absent, release stays null and the deployment is
                            // still kept.
                            releasesMap.TryGetValue(d.ReleaseId, out var release);
                            return new InsightsDeploymentWithMetrics(d, release);
                        })
                    .ToArray();

                // The returned lowest undeployed release is stored on the stream for lead-time
                // averages over releases not yet deployed.
                var lowestUndeployedRelease = LeadTimeCalculator.PopulateLeadTime(
                    deploymentsWithMetrics,
                    releasesInChannel,
                    false);

                TimeSincePreviouslySuccessfulDeploymentCalculator.PopulateTimeSincePreviouslySuccessfulDeployment(deploymentsWithMetrics);
                TimeToRecoveryCalculator.PopulateTimeToRecovery(deploymentsWithMetrics);

                return new InsightsDeploymentStream(
                    group.Key.ProjectId,
                    group.Key.ChannelId,
                    group.Key.EnvironmentId,
                    group.Key.TenantId,
                    deploymentsWithMetrics,
                    lowestUndeployedRelease);
            })
            .ToArray();

        return streams;
    }
}
