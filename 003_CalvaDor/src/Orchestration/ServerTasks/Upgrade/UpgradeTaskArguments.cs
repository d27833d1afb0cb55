/*
 * Holds the arguments for an upgrade task: the machine ids and an optional scope by environment or
 * worker pool.
 */
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.Upgrade
{
    public class UpgradeTaskArguments
    {
        private string restrictedTo;

        public ReferenceCollection MachineIds { get; } = new ReferenceCollection();

        public string RestrictedTo
        {
            // An allowed stored value wins, else environment, then worker pool, else Unlimited,
            // with no policy scope. For example, only WorkerPoolId set gives Workers.
            get
            {
                if (BuiltInTasks.Upgrade.CanBeRestrictedTo().Contains(restrictedTo))
                    return restrictedTo;

                if (!string.IsNullOrWhiteSpace(EnvironmentId))
                    return "DeploymentTargets";

                if (!string.IsNullOrWhiteSpace(WorkerPoolId))
                    return "Workers";

                return "Unlimited";
            }
            set => restrictedTo = value;
        }

        public string EnvironmentId { get; set; }
        public string WorkerPoolId { get; set; }
    }
}
