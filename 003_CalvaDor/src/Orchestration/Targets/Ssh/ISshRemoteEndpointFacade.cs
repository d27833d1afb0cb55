/*
 * Extends the remote endpoint facade with a single call that takes a start-script command and
 * returns its ScriptResult.
 */
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public interface ISshRemoteEndpointFacade : IRemoteEndpointFacade
    {
        ScriptResult UploadExecuteDownload(StartScriptCommand command);
    }
}
