/*
 * Reports whether the built-in worker runs under a custom account, passing the configuration flag
 * straight through as a boolean.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;

namespace Octopus.Core.Features.Telemetry.Collectors.SystemCollectors
{
    public class IsBuiltInWorkerUsingCustomAccountCollector : ISystemTelemetryCollector
    {
        private readonly IBuiltInWorkerConfiguration builtInWorkerConfiguration;

        public IsBuiltInWorkerUsingCustomAccountCollector(IBuiltInWorkerConfiguration builtInWorkerConfiguration)
        {
            this.builtInWorkerConfiguration = builtInWorkerConfiguration;
        }

        public string TelemetryKey => "builtincustomaccount";

        public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The flag is read from the injected configuration on each call. This class does not
            // cache it.
            return new KeyValuePair<string, object>(TelemetryKey, builtInWorkerConfiguration.IsUsingCustomAccount);
        }
    }
}
