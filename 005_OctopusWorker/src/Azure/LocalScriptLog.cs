/*
 * Adapts a ScriptOutputFilter to IScriptLog for scripts run on this machine. Every writer it
 * creates writes into the one filter passed to the constructor, and reading output back by
 * sequence number is not supported.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
{
    public class LocalScriptLog : IScriptLog
    {
        readonly ScriptOutputFilter filter;

        public LocalScriptLog(ScriptOutputFilter filter)
        {
            this.filter = filter;
        }

        public IScriptLogWriter CreateWriter()
        {
            return new LocalScriptLogWriter(filter);
        }

        public System.Collections.Generic.List<ProcessOutput> GetOutput(long afterSequenceNumber, out long nextSequenceNumber)
        {
            // Callers never read output back through this log; they read the filter itself, as
            // LocalScriptRunner does when it builds its ScriptResult.
            throw new System.InvalidOperationException();
        }
    }
}
