using DbUp.Engine.Output;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Initialization;
using Octopus.Core.UpgradeScripts.Helpers;

namespace Octopus.Core.UpgradeScripts
{
    public class Script0263MigrateParentStepConditionProperty : DbCommandExecutorUpgradeScript
    {

        /// <summary>
        /// Does nothing on purpose, the work being done by script 0265; it must keep running so its
        /// place in the upgrade order stays.
        /// </summary>
        public override void Execute(IDbCommandExecutor commandExecutor, IUpgradeLog log)
        {
            /* This upgrade has been removed, as a script intended to correct steps that weren't updated in this upgradescript (0263) has been added as script 0265.
             */        }
    }
}
