/*
 * Holds the persisted state of one tentacle upgrade run: its logger and a record for each machine.
 */
using System.Collections.Generic;
using Octopus.Platform.Deployment.Logging;

namespace CalvaDor.Orchestration.Upgrade
{
    public class OutdatedTentacleUpgradeOrchestrationState
    {
        public LoggerReference Logger { get; set; }

        public IList<MachineUpgrade> Machines { get; set; }
    }
}
