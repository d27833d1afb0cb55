/*
 * Reports a machine's connection status by asking each channel in turn and returning the first
 * answer, or an "Unknown" status when no channel recognises the machine.
 */
using System.Collections.Generic;
using Octopus.Platform.Documents.Communications;
using Octopus.Platform.Documents.Model.Environments;
using Pipefish.Transport;

namespace CalvaDor.Communications
{
    public class DistributionStatus : IDistributionStatus
    {
        readonly IEnumerable<IDistributionChannel> channels;

        public DistributionStatus(IEnumerable<IDistributionChannel> channels)
        {
            this.channels = channels;
        }

        public ConnectionStatus GetConnectionStatus(Machine machine)
        {
            ConnectionStatus status;
            foreach (var channel in channels)
            {
                if (channel.TryGetConnectionStatus(machine, out status))
                    return status;
            }

            // Reached when no channel answers, for example for a machine whose channels have not
            // yet been configured by a later Reconfigure.
            return new ConnectionStatus("Unknown", "This machine has recently been added or changed, and its communication channel is being reconfigured.");
        }
    }
}
