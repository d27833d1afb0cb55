/*
 * Resolves script file specs into Tentacle ScriptFile objects, either one spec at a time or a
 * whole array.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public interface IScriptFileResolver
    {
        ScriptFile Resolve(IScriptFileSpec scriptFileSpec);
        ScriptFile[] Resolve(IScriptFileSpec[] scriptFileSpecs);
    }
}
