/*
 * RPC call retry settings, enabled by default, with both retry durations defaulting to 2.5
 * minutes.
 */
namespace Octopus.Core.Resources
{
    public class MachineRpcCallRetryPolicyResource
    {
        public bool Enabled { get; set; } = true;

        public TimeSpan RetryDuration { get; set; } = TimeSpan.FromMinutes(2.5);
        public TimeSpan HealthCheckRetryDuration { get; set; } = TimeSpan.FromMinutes(2.5);
    }
}
