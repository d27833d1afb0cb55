using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Manager.Server.Shared.CommonTabs
{
    /// <summary>
    /// Runs a script (a list of command-line calls) in order, writing each call and its output to the
    /// log; it stops at the first call that fails.
    /// </summary>
    public static class ScriptRunner
    {
        public static bool Run(ICommandLineRunner runner, IEnumerable<CommandLineInvocation> script, ILog log)
        {
            foreach (var invocation in script)
            {
                log.Info("Running: " + invocation);
                var succeeded = runner.Execute(invocation,
                    log.Verbose,
                    log.Info,
                    log.Error,
                    (ex, message) => log.Error(ex, message));
                if (!succeeded)
                {
                    log.Error("The command failed: " + invocation);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The script as text, one call a line, to show before it runs.
        /// </summary>
        public static string Describe(IEnumerable<CommandLineInvocation> script)
        {
            return string.Join(Environment.NewLine, script.Select(i => i.ToString()));
        }
    }
}
