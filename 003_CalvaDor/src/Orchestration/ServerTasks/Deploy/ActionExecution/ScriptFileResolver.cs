/*
 * Converts script file specs into ScriptFile objects backed by Halibut data streams. Specs with
 * in-memory content become byte-backed streams, and streaming specs are wrapped so that reads
 * report progress. The array overload runs the single-spec resolver on each element in order.
 */
using System;
using Octopus.Core.Packages.PackageConversion.Streams;
using System.Linq;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ScriptFileSpec;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public class ScriptFileResolver : IScriptFileResolver
    {
        public ScriptFile Resolve(IScriptFileSpec scriptFileSpec)
        {
            if (scriptFileSpec is ScriptFileWithContent scriptFileWithContent)
            {
                return new ScriptFile(
                    scriptFileWithContent.Name,
                    Halibut.DataStream.FromBytes(scriptFileWithContent.Content));
            }

            if (scriptFileSpec is StreamingScriptFile streamingScriptFile)
            {
                var name = streamingScriptFile.Name;
                var stream = streamingScriptFile.Stream;
                // A missing progress callback is replaced with a no-op, so the wrapper always has
                // a delegate to call.
                var progress = streamingScriptFile.Progress ?? (_ => {});
                var dataStream = stream.ToDataStreamWithProgressReporting(progress);
                return new ScriptFile(
                    name,
                    dataStream);
            }

            // Null and any other spec type reach this line, because neither type pattern matches a
            // null reference.
            throw new ArgumentException("Unknown script file spec type");
        }

        public ScriptFile[] Resolve(IScriptFileSpec[] scriptFileSpecs)
        {
            // Output order matches input order; the first spec that cannot be resolved throws, and
            // no partial array is returned.
            return scriptFileSpecs.Select(Resolve).ToArray();
        }
    }
}
