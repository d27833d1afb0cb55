/*
 * Holds the deployment streams behind an Insights query and derives flat views of them. Each All*
 * property rebuilds its list from Streams on every access; tenants skip null IDs.
 * FilterDeployments narrows every stream to the given deployment IDs. Streams that end up with no
 * deployments are kept. Before narrowing, it compares this pond's streams with allStreams, and any
 * stream missing here may supply an earlier lowest undeployed release to a stream that remains.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Insights.Data;

public record InsightsDataPond(IReadOnlyList<InsightsDeploymentStream> Streams)
{
    public IReadOnlyList<InsightsDeploymentWithMetrics> AllDeployments => Streams.SelectMany(s => s.Deployments).ToList();
    public IReadOnlyList<ChannelId> AllDistinctChannels => AllDeployments.Select(d => d.ChannelId).Distinct().ToList();
    public IReadOnlyList<DeploymentEnvironmentId> AllDistinctEnvironments => AllDeployments.Select(d => d.EnvironmentId).Distinct().ToList();
    public IReadOnlyList<ProjectId> AllDistinctProjects => AllDeployments.Select(d => d.ProjectId).Distinct().ToList();
    public IReadOnlyList<TenantId> AllDistinctTenants => AllDeployments.Select(d => d.TenantId).WhereNotNull().Distinct().ToList();

    public InsightsDataPond FilterDeployments(IReadOnlyList<DeploymentId> deploymentIds, IReadOnlyList<InsightsDeploymentStream> allStreams)
    {
        // If we have removed a stream then ensure the lowest undeployed release is redetermined for other streams that have not been filtered.
        var removedStreams = allStreams.Except(Streams).ToList();
        // Except uses record equality to find the streams absent from this pond. Each kept stream
        // is copied with its lowest undeployed release re-evaluated against those removed streams.
        var newStreams = Streams.Select(stream => stream with { LowestUndeployedRelease = GetLowestUndeployedReleaseForStream(removedStreams, stream) });

        return new InsightsDataPond(newStreams
            .Select(s => s with { Deployments = s.Deployments.Where(d => deploymentIds.Contains(d.Id)).ToList() })
            .ToList());
    }

    static Model.Insights.InsightsRelease? GetLowestUndeployedReleaseForStream(IReadOnlyList<InsightsDeploymentStream> removedStreams, InsightsDeploymentStream stream)
    {
        // A removed stream matches when it has the same project, tenant, channel and environment,
        // and its lowest undeployed release is a different release with the same semantic version.
        // Only the first match is used.
        var foundRemovedStream = removedStreams.Where(s => s.ProjectId == stream.ProjectId && s.TenantId == stream.TenantId)
            .FirstOrDefault(s => s.LowestUndeployedRelease != null
                                 && stream.LowestUndeployedRelease != null
                                 && s.LowestUndeployedRelease.Id != stream.LowestUndeployedRelease.Id
                                 // Has the same version, channel and environment
                                 && s.LowestUndeployedRelease.SemanticVersion == stream.LowestUndeployedRelease.SemanticVersion
                                 && s.ChannelId == stream.ChannelId
                                 && s.EnvironmentId == stream.EnvironmentId);

        if (foundRemovedStream != null)
        {
            // Of two same-version releases, the one assembled earlier wins. For example, if the
            // removed stream's release was assembled a day before the kept stream's release, the
            // removed stream's release is returned.
            if (foundRemovedStream.LowestUndeployedRelease!.Assembled < stream.LowestUndeployedRelease!.Assembled)
            {
                return foundRemovedStream.LowestUndeployedRelease;
            }
        }

        // With no match or no earlier release, the value is unchanged, including null.
        return stream.LowestUndeployedRelease;
    }
}
