// Missing piece of the partial class PollingTentacleDeploymentTargetTypeProvider: the key and mapper field its other part reads, in the form of its sibling providers.
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal partial class PollingTentacleDeploymentTargetTypeProvider
    {
        private const string FeatureUsageKey = "pollingtentacles";

        readonly IMapEndpoint mapper;
    }
}
