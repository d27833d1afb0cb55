/*
 * Provides a script log for locally run scripts that passes output straight into a
 * ScriptOutputFilter. Writers created by CreateWriter all share the one filter given to the
 * constructor.
 */
using System.Collections.Generic;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Shared.Scripts;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class LocalScriptLog : IScriptLog
    {
        readonly ScriptOutputFilter filter;

        public LocalScriptLog(ScriptOutputFilter filter)
        {
            this.filter = filter;
        }

        /// <summary>
        /// Every writer wraps the same filter, so disposing any of them calls Finish on that shared
        /// filter.
        /// </summary>
        public IScriptLogWriter CreateWriter()
        {
            return new LocalScriptLogWriter(filter);
        }

        public List<ProcessOutput> GetOutput(long afterSequenceNumber, out long nextSequenceNumber)
        {
            throw new System.InvalidOperationException();
        }
    }
}
