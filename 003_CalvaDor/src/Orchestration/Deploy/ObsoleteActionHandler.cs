/*
 * Handler for both worker and server actions that fails every execution, whichever path is used,
 * with a NotSupportedException naming the command's action type.
 */
using System;
using Octopus.Core.Model.Environments;

namespace CalvaDor.Orchestration.Deploy
{
    public class ObsoleteActionHandler : IWorkerActionHandler, IServerActionHandler
    {
        public void Execute(ActionCommand command, Machine machine)
        {
            // The machine is ignored, and the call goes to the overload that throws.
            Execute(command);
        }

        public void Execute(ActionCommand command)
        {
            throw new NotSupportedException($"The action type {command.Action.ActionType} appears to be an obsolete action that is no longer supported. Old deployments " +
                            "that have snapshotted this action type will not run correctly, but new deployments should be successful.");
        }
    }
}
