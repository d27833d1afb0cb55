/*
 * Pulls Tentacle settings out of an endpoint, whether the endpoint implements the Tentacle
 * interface itself or wraps a Tentacle configuration, as Kubernetes Tentacle endpoints do.
 * Endpoints of any other kind yield no configuration and report upgrades as not locked.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.Endpoints;

public static class EndpointExtensionMethods
{
    public static bool TryGetTentacleEndpointConfiguration(this Endpoint endpoint, [NotNullWhen(true)] out ITentacleEndpoint? configuration)
    {
        switch (endpoint)
        {
            case ITentacleEndpoint tentacleEndpoint:
                configuration = tentacleEndpoint;
                return true;

            // Reached only when the endpoint did not match ITentacleEndpoint above; the nested
            // configuration is returned, not the endpoint itself.
            case KubernetesTentacleEndpoint kubernetesEndpoint:
                configuration = kubernetesEndpoint.TentacleEndpointConfiguration;
                return true;

            default:
                configuration = null;
                return false;
        }
    }

    public static bool GetUpgradeLocked(this Endpoint endpoint)
        => endpoint switch
        {
            KubernetesTentacleEndpoint kubernetesEndpoint => kubernetesEndpoint.UpgradeLocked,
            TentacleEndpoint tentacleEndpoint => tentacleEndpoint.UpgradeLocked,
            _ => false
        };
}
