using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// One release on a project's progression view: the release and its channel, where it can be
    /// deployed next, and its deployments grouped by environment.
    /// </summary>
    public class ReleaseProgressionResource
    {
        public ReleaseResource Release { get; set; } = default!;
        public ChannelResource? Channel { get; set; }
        public bool HasUnresolvedDefect { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> NextDeployments { get; set; } = new();
        public Dictionary<DeploymentEnvironmentId, IEnumerable<DashboardItemResource>> Deployments { get; set; } = new();
    }
}
