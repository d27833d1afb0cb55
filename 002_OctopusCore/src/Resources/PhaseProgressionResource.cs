using System.Collections.Generic;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Resources.Phases;

namespace Octopus.Core.Resources
{
    /// <summary>
    /// One phase of a release's lifecycle progression: its deployments so far and how far the
    /// release has come through it.
    /// </summary>
    [MessageContract]
    public class PhaseProgressionResource : Resource
    {
        public string Name { get; set; } = default!;
        public List<PhaseDeploymentResource> Deployments { get; set; } = new();
        public PhaseProgress Progress { get; set; }
        public bool Blocked { get; set; }
        public ReferenceCollection<DeploymentEnvironmentId> AutomaticDeploymentTargets { get; set; } = new();
        public ReferenceCollection<DeploymentEnvironmentId> OptionalDeploymentTargets { get; set; } = new();
        public int MinimumEnvironmentsBeforePromotion { get; set; }
        public bool IsOptionalPhase { get; set; }
        public bool IsPriorityPhase { get; set; }
    }
}
