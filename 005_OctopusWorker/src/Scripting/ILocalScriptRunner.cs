/*
 * Runs a StartScriptCommand on this machine and returns its result.
 */
using Octopus.Tentacle.Contracts;

namespace Octopus.Worker.Scripting
{
    public interface ILocalScriptRunner
    {
        ScriptResult Run(StartScriptCommand command);
    }
}
