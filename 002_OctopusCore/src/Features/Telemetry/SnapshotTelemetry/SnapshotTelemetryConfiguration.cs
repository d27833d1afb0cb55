/*
 * Decides whether snapshot telemetry may be sent. An environment value that parses as a boolean,
 * such as TRUE or false, wins outright. Otherwise a 0.0.0-local version string disables sending,
 * and failing that, sending is on only outside development.
 */
using System;
using Octopus.Core.Properties;

namespace Octopus.Core.Features.Telemetry.SnapshotTelemetry
{
    public class SnapshotTelemetryConfiguration : ISnapshotTelemetryConfiguration
    {
        public bool SendSnaphotTelemetry
        {
            get
            {
                var configSendSnapshotTelemetry = System.Environment.GetEnvironmentVariable("Octopus__Telemetry__SendSnapshotTelemetry");

                if (bool.TryParse(configSendSnapshotTelemetry, out var sendSnapshotTelemetryValue))
                {
                    return sendSnapshotTelemetryValue;
                }

                if (OctopusApplication.VersionString == "0.0.0-local")
                {
                    return false;
                }

                return !OctopusApplication.IsInDevelopment;
            }
        }
    }
}
