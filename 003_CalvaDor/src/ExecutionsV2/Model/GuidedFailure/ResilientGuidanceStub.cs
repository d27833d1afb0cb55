/*
 * Implements the guidance contract by simply awaiting the callback once, so any exception it
 * raises escapes to the caller with no retry, exclusion or logging.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.GuidedFailure
{
    class ResilientGuidanceStub : IGuidance
    {
        public async Task Execute(Func<CancellationToken, Task> callback,
            string actionName,
            bool actionIsRequiredToRun,
            ITaskLog taskLog,
            Action callbackOnExclude = null,
            CancellationToken cancellationToken = default)
        {
                // Only the cancellation token is passed on; the action name, required flag, task
                // log and exclude callback go unused.
                await callback(cancellationToken);
        }
    }
}
