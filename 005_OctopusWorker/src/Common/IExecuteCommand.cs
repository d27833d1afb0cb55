/*
 * Runs a deferred script execution, passed as a function, with the precondition checks that apply
 * to it, and returns its result.
 */
using System.Collections.Generic;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public interface IExecuteCommand
    {
        ScriptResult ExecuteCommand(
            System.Func<ScriptResult> initialExecution, 
            IEnumerable<ITargetPreconditionCheck> preconditionChecks);
    }
}
