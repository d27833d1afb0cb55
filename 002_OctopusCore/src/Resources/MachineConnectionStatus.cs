/*
 * Message-contract resource recording a machine connection check: machine id, status text,
 * activity logs, tentacle version and when it was last checked.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources
{
    [MessageContract]
    public class MachineConnectionStatus : Resource
    {
        public static readonly string UnknownStatus = "Unknown";

        public string? MachineId { get; set; }

        /// <summary>
        /// Starts as the shared UnknownStatus value rather than null.
        /// </summary>
        public string? Status { get; set; } = UnknownStatus;

        public List<ActivityLogElement>? Logs { get; set; }

        public string? CurrentTentacleVersion { get; set; }

        public DateTimeOffset LastChecked { get; set; }
    }
}
