/*
 * Reports the operating system description from RuntimeInformation.OSDescription under the key
 * serveros; it describes the OS the current process runs on, so the space argument is unused and
 * both methods give the same entry.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.Collectors;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Properties;
using CalvaDor.MessageContracts.Features.Spaces;
using System.Runtime.InteropServices;
using System.Threading;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ServerOsCollector : ISpaceTelemetryCollector
    {
        public string TelemetryKey => "serveros";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // OSDescription is a free-form string from the .NET runtime, so the reported value has
            // no fixed format across platforms.
            return new KeyValuePair<string, object>(TelemetryKey, RuntimeInformation.OSDescription);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return new KeyValuePair<string, object>(TelemetryKey, RuntimeInformation.OSDescription);
        }
    }
}
