/*
 * Reports whether the server was installed through Helm, based on an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class InstalledViaHelmCollector : ISystemTelemetryCollector
    {
        /// <summary>
        /// The variable is read once per process, when the type initializes. Only the text true, in
        /// any letter case, counts, so unset, empty or 1 all give false. Later changes to the
        /// variable are not seen.
        /// </summary>
        static readonly bool InstalledViaHelm = string.Equals(Environment.GetEnvironmentVariable("OCTOPUS_INSTALLED_VIA_HELM"), "true", StringComparison.OrdinalIgnoreCase);
        public string TelemetryKey => "installedviahelm";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, InstalledViaHelm);
        }
    }
}
