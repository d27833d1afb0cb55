/*
 * Immutable description of the sending server: hashed serial number and node name, a version
 * string and an installation id, all set through the constructor.
 */
using System;

namespace Octopus.Core.Features.Telemetry.Performance
{
    public class PerformanceTelemetryServerInfo
    {
        public PerformanceTelemetryServerInfo(string serialNumberHash, string nodeNameHash, string version, Guid installationId)
        {
            SerialNumberHash = serialNumberHash;
            NodeNameHash = nodeNameHash;
            Version = version;
            InstallationId = installationId;
        }

        public string SerialNumberHash { get; }
        public string NodeNameHash { get; }
        public string Version { get; }

        public Guid InstallationId { get; }
    }
}
