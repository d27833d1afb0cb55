using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common
{
    /// <summary>
    /// Runs a command, and when it fails with service messages that match precondition checks,
    /// fixes those preconditions and tries again.
    /// </summary>
    public class ExecuteCommandService : IExecuteCommand
    {
        /// <summary>
        /// Caps the recursion: the call that would be the eleventh throws instead of retrying
        /// forever.
        /// </summary>
        private const int MaxIterations = 10;
        private readonly ILogWithContext log = Octopus.Shared.Diagnostics.Log.Octopus();

        /// <summary>
        /// Execute a ScriptResult callback, and try to resolve any service messages that may have come back.
        /// This may call back to this method several times until a positive result
        /// </summary>
        public ScriptResult ExecuteCommand( Func<ScriptResult> initialExecution, IEnumerable<ITargetPreconditionCheck> preconditionChecks, int count = 0)
        {
            EnsureThat.EnsureArg.IsNotNull(initialExecution, nameof(initialExecution));
            
            if (count >= MaxIterations)
                throw new InvalidOperationException("Too many callbacks to ExecuteCommand");

            var result = initialExecution();

            if (result.WasSuccessful)
                return result; 

            // Picks the checks whose failure text equals a returned message name, the same
            // equality the later check needs.
            var preconditionChecksToRun = preconditionChecks?
                .Where(check => result.ServiceMessages.Any(message => check.FailedServiceMessage?.Equals(message.Name) ?? false));

            // When no check matches, the failed result goes back to the caller unchanged.
            if (preconditionChecksToRun.IsNullOrEmpty())
                return result;

            foreach (var preconditionCheck in preconditionChecksToRun)
            {
                if (preconditionCheck.FailedMessage != null)
                    log.Info(preconditionCheck.FailedMessage);

                // Only an exact name match triggers a resolution.
                if (result.ServiceMessages.Any(message => preconditionCheck.FailedServiceMessage?.Equals(message.Name) ?? false))
                {
                    var resolutionResult = preconditionCheck.ResolvePreconditionFailure();

                    if (resolutionResult.WasSuccessful)
                    {
                        if (preconditionCheck.ResolutionSuccededMessage != null)
                        {
                            log.Info(preconditionCheck.ResolutionSuccededMessage);
                        }
                    }
                    else
                    {
                        if (preconditionCheck.ResolutionFailedMessage != null)
                            log.Error(preconditionCheck.ResolutionFailedMessage);

                        // The first resolution that fails stops the loop, and its result is
                        // returned in place of the command's own.
                        return resolutionResult;
                    }
                }
            }

            // Runs again after every matched check has been resolved; the count guards against
            // endless loops.
            return ExecuteCommand(initialExecution, preconditionChecks, ++count);
        }
    }
}
