/*
 * Writes each output line straight into a shared ScriptOutputFilter and finishes that filter when
 * the writer is disposed.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Azure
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
        
        /// <summary>
        /// Disposal calls Finish on the filter, so ending the writer's using block also ends the
        /// filter's capture of output.
        /// </summary>
        public void Dispose()
        {
            filter.Finish();
        }
    }
}
