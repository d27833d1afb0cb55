/*
 * Runs the injected integrity checks one after another as a server task. Each check writes a
 * dot-padded pass or fail line to the task log, and errors go to both the task log and the system
 * log. A check that returns errors and a check that throws are both counted as failed, and neither
 * stops the remaining checks. Only after every check has run does the task fail, when any of them
 * failed.
 */
using System;
using System.Threading;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.SystemIntegrityCheck
{
    /// <summary>
    /// Carries no data; the task takes no input.
    /// </summary>
    public class SystemIntegrityCheckTaskArguments
    {
    }

    [TaskController("SystemIntegrityCheck", typeof(SystemIntegrityCheckTaskArguments))]
    public class SystemIntegrityCheckTaskController : ITaskController
    {
        readonly ISystemIntegrityCheck[] checks;
        readonly ILogWithContext log = Log.Octopus();
        readonly ILogWithContext systemLog = Log.System();

        public SystemIntegrityCheckTaskController(ISystemIntegrityCheck[] checks)
        {
            this.checks = checks;
        }

        public void Execute()
        {
            systemLog.Info("Running System Integrity Check");

            var allPassed = true;
            foreach (var check in checks)
            {
                var passed = PerformCheck(check);
                // The check has already run before this line, so every check executes; &= only
                // keeps allPassed false once any check fails.
                allPassed &= passed;
                if (passed)
                {
                    // The description is padded with dots to 60 characters so the status columns
                    // line up. A longer description is not cut, it just pushes the status right.
                    log.Info(check.Description.PadRight(60, '.') + " [ Passed ]");
                }
                else
                {
                    log.Error(check.Description.PadRight(60, '.') + " [ Failed ]");
                }
            }

            systemLog.InfoFormat("Completed System Integrity Check. Overall Result: {0}", allPassed ? "Passed" : "Failed");

            // The task fails only after all checks have been logged, so one run reports every
            // failing check.
            if (!allPassed)
            {
                throw new ActivityFailedException("One or more data errors were found.");
            }
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;

        bool PerformCheck(ISystemIntegrityCheck check)
        {
            try
            {
                var result = check.Execute();
                if (result.WasSuccessful)
                {
                    return true;
                }

                using (log.OpenBlock(check.Description))
                {
                    log.Error(result.ErrorString);
                }
                systemLog.InfoFormat("'{0}' check returned errors: {1}", check.Description, result.ErrorString);
                return false;
            }
            catch (Exception ex)
            {
                using (log.OpenBlock(check.Description))
                {
                    log.Error(ex, "An error occured running the check");
                }
                systemLog.InfoFormat(ex, "'{0}' check threw and error", check.Description);
                return false;
            }
        }
    }
}
