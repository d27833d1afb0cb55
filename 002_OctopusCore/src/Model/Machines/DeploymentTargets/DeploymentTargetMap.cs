/*
 * DeploymentTargetMap holds column name constants and the rule for a machine's license hash.
 */
using System;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public class DeploymentTargetMap
    {
        public static readonly string DeploymentTargetTypeColumnName = "DeploymentTargetType";
        public static readonly string LicenseHashColumnName = "LicenseHash";

        public static string? CalculateLicenseHash(Machine m)
        {
            if (m.Endpoint.DeploymentTargetType == CloudRegionEndpoint.CloudRegionDeploymentTargetType) return null;
            if (m.Endpoint.TryGetTentacleEndpointConfiguration(out var tentacleEndpoint))
                return $"{tentacleEndpoint.Uri?.Host}:{tentacleEndpoint.Uri?.Port}";
            if (m.Endpoint is SshEndpoint sshEndpoint) return $"{sshEndpoint.Host}:{sshEndpoint.Port}";
            return Guid.NewGuid().ToString();
        }
    }
}
