/*
 * Reports deprecated operating systems found by a health check script. If the result's OS details
 * yield a deprecation warning, it is written to the current task log, and the result is flagged as
 * having warnings only when the machine is online.
 */
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration.ServerTasks;
using CalvaDor.MessageContracts.Features.Machines;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public class PlatformDeprecationChecker : IPlatformDeprecationChecker
    {
        readonly ITaskLogStackFactory taskLogStackFactory;

        public PlatformDeprecationChecker(ITaskLogStackFactory taskLogStackFactory)
        {
            this.taskLogStackFactory = taskLogStackFactory;
        }

        public void Check(IScriptRunResult scriptRunResult)
        {
            var deprecationWarning = scriptRunResult.GetOperatingSystemDetails()
                ?.GetDeprecationWarning();
            if (deprecationWarning == null)
            {
                return;
            }

            taskLogStackFactory
                .PeekTaskLog()
                .Warn(deprecationWarning);

            // Results that are not online are left untouched, so their status stays as reported.
            if (scriptRunResult.GetMachineStatus() == MachineStatus.Online)
            {
                scriptRunResult.SetHasWarnings(true);
            }
        }
    }
}
