/*
 * Executes a command, given a function that produces its first script result and the precondition
 * checks to apply. The count argument defaults to zero.
 */
using System;
using System.Collections.Generic;
using CalvaDor.Orchestration.Targets.Scripting;

namespace CalvaDor.Orchestration.Targets.Common
{
    public interface IExecuteCommand
    {
        ScriptResult ExecuteCommand(Func<ScriptResult> initialExecution, IEnumerable<ITargetPreconditionCheck> preconditionChecks, int count = 0);
    }
}
