/*
 * Writer handed out by LocalScriptLog; every output line goes to the shared filter, and disposing
 * the writer calls Finish on that filter.
 */
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Scripts;

namespace Octopus.Worker.Scripting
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
