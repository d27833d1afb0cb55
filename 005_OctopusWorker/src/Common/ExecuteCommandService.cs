/*
 * Runs a command and, if it fails, tries to repair the causes before running it again. A
 * precondition check applies when the failed result carries a service message named after it. Each
 * applicable check resolves its failure and logs its optional messages. The first resolution that
 * fails ends the process. When every applicable check succeeds, the whole command runs again
 * through recursion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnsureThat;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Common
{
    public class ExecuteCommandService : IExecuteCommand
    {
        private readonly ILogWithContext log = Log.Octopus();

        public ScriptResult ExecuteCommand(Func<ScriptResult> initialExecution, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            EnsureArg.IsNotNull(initialExecution, nameof(initialExecution));

            var result = initialExecution();

            // A successful first run returns at once, and no checks are consulted.
            if (result.WasSuccessful) return result;

            // A check applies when any service message in the failed result has a Name equal to
            // its FailedServiceMessage.
            var relevantPreconditionChecks = preconditionChecks?.Where(check => result.ServiceMessages.Any(message => message.Name.Equals(check.FailedServiceMessage)));

            // Null checks, or no matching check, return the original failed result unchanged.
            if (relevantPreconditionChecks.IsNullOrEmpty()) return result;
            foreach (var preconditionCheck in relevantPreconditionChecks)
            {
                if (preconditionCheck.FailedMessage != null)
                    log.Info(preconditionCheck.FailedMessage);
                var preconditionResult = preconditionCheck.ResolvePreconditionFailure();
                if (preconditionResult.WasSuccessful)
                {
                    if (preconditionCheck.ResolutionSuccededMessage != null)
                        log.Info(preconditionCheck.ResolutionSuccededMessage);
                }
                else
                {
                    if (preconditionCheck.ResolutionFailedMessage != null)
                        log.Error(preconditionCheck.ResolutionFailedMessage);
                    // The caller gets the failed resolution's result, not the command's result,
                    // and the remaining checks are skipped.
                    return preconditionResult;
                }
            }

            // The retry uses the same checks, so another failure with matching messages repeats
            // the cycle.
            return ExecuteCommand(initialExecution, preconditionChecks);
        }
    }
}
