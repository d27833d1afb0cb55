/*
 * Declares running a StartScriptCommand locally and returning its ScriptResult.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public interface ILocalScriptRunner
    {
        ScriptResult Run(StartScriptCommand command);
    }
}
