/*
 * Declares running a script string on a Tentacle endpoint, given variables and an activity log.
 */
namespace CalvaDor.Tasks.Deploy
{
    using System.Collections.Generic;
    using Core.Model;
    using Shared.Activities;
    using Shared.Contracts;

    public interface IScriptRunner
    {
        void RunScript(MachineEndpoint tentacleEndpoint, string script, IEnumerable<Variable> variables, IActivityLog log);
    }
}
