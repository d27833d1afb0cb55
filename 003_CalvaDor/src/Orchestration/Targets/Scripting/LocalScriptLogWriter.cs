/*
 * Writes script output lines into a ScriptOutputFilter and calls the filter's Finish when the
 * writer is disposed, so the writer should be disposed once all output has been written.
 */
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Shared.Scripts;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.Targets.Scripting
{
    public class LocalScriptLogWriter : IScriptLogWriter
    {
        readonly ScriptOutputFilter filter;

        public LocalScriptLogWriter(ScriptOutputFilter filter)
        {
            this.filter = filter;
        }

        public void WriteOutput(ProcessOutputSource source, string message)
        {
           filter.Write(source, message);
        }

        public void Dispose()
        {
            filter.Finish();
        }
    }
}
