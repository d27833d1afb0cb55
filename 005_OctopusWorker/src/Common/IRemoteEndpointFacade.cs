/*
 * A remote agent as the worker sees it: upload a file as a data stream, or run a command with its
 * precondition checks and get the script result back.
 */
using System.Collections.Generic;
using Halibut;
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public interface IRemoteEndpointFacade
    {
        UploadResult UploadFile(string fileName, DataStream package);

        ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
