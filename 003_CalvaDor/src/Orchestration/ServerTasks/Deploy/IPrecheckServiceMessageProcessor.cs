/*
 * Turns precheck service messages into execution target details, with a task log for output.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public interface IPrecheckServiceMessageProcessor
    {
        ExecutionTargetDetails Process(IReadOnlyList<ServiceMessage> serviceMessages, ITaskLog taskLog);
    }
}
