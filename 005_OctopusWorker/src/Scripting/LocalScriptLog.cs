/*
 * Script log for scripts run in this process: each writer sends output straight to one shared
 * ScriptOutputFilter, and reading output back by sequence number is not supported and throws.
 */
using System;
using System.Collections.Generic;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;

namespace Octopus.Worker.Scripting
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

        public List<ProcessOutput> GetOutput(long afterSequenceNumber, out long nextSequenceNumber)
        {
            throw new InvalidOperationException();
        }
    }
}
