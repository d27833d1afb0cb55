/*
 * Shared handler for the deprecated Azure and FTP definitions. Every execution throws, telling the
 * user to remove the step.
 */
using System;
using CalvaDor.Extensibility.Extensions.Server.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.Orchestration.Deploy.Deprecated
{
    public class DeprecatedActionHandler : IServerActionHandler
    {
        public void Execute(ActionCommand command)
        {
            throw new NotImplementedException("Please remove deprecated FTP or Azure action in this project's deployment process");
        }
    }
}
