/*
 * Supplies server uptime from SystemInfo as a NodaTime Duration for the timeout-check handlers.
 */
using NodaTime.Extensions;
using Octopus.Core.Model.Server;

namespace CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions
{
    public class OctopusUptimeProvider : IOctopusUptimeProvider
    {
        private readonly SystemInfo systemInfo = new();

        public NodaTime.Duration GetOctopusUptime() => systemInfo.Uptime.ToDuration();
    }
}
