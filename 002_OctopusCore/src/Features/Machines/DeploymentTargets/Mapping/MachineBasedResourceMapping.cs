/*
 * Copies tentacle-specific details from a machine model onto its API resource. Machines whose
 * endpoint is not a tentacle configuration leave the resource untouched. Otherwise it sets the
 * thumbprint, certificate algorithm, version details and URI, choosing each by the concrete
 * resource endpoint type.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.DeploymentTargets.Mapping
{
    public static class MachineBasedResourceMapping
    {
        public static void MapTentacleEndpointSpecificProperties(Machine source, MachineBasedResource target)
        {
            if (!source.Endpoint.TryGetTentacleEndpointConfiguration(out var tentacleEndpoint))
            {
                return;
            }

            target.Thumbprint = tentacleEndpoint.Thumbprint;

            // The absolute URI is parsed again and turned back into a string. This one value feeds
            // all three URI assignments below.
            var uri = new System.Uri(tentacleEndpoint.Uri.AbsoluteUri).ToString();

            if (target.Endpoint is ITentacleEndpointResource tentacleEndpointResource)
            {
                // A machine with no health record gives a null algorithm, not an error.
                tentacleEndpointResource.CertificateSignatureAlgorithm = source.Health?.CertificateSignatureAlgorithm;
            }

            if (target.Endpoint is TentacleEndpointResource resource)
            {
                resource.TentacleVersionDetails = new TentacleDetailsResource
                {
                    UpgradeSuggested = source.UpgradeSuggested,
                    UpgradeAvailable = source.UpgradeAvailable,
                    UpgradeLocked = source.Endpoint.GetUpgradeLocked(),
                    UpgradeRequired = source.UpgradeRequired,
                    Version = source.Health?.Version.ToString()
                };
            }

            // Only the first matching case runs. A resource endpoint that implements both
            // interfaces gets its URI through the polling case.
            switch (target.Endpoint)
            {
                case IPollingTentacleEndpointResource pollingTentacle:
                    pollingTentacle.Uri = uri;
                    break;

                case IListeningTentacleEndpointResource listeningTentacle:
                    listeningTentacle.Uri = uri;
                    break;
            }

            // The top-level URI depends on the model endpoint being listening, not on the resource
            // endpoint type, so a polling machine leaves it unset.
            if (source.Endpoint is IListeningTentacleEndpoint)
            {
                target.Uri = uri;
            }
        }
    }
}
