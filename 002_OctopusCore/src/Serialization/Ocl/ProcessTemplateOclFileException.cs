/*
 * Combines per-file load failures into one exception whose message lists each file as "name:
 * message" under a header, and carries a list of T templates alongside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Serialization.Ocl
{
    public class ProcessTemplateOclFileException<T> : Exception
    {
        public IReadOnlyList<ProcessTemplateExceptionWithFileInfo> Exceptions { get; private set; }
        public IReadOnlyList<T> ProcessTemplates { get; private set; }

        public ProcessTemplateOclFileException(IReadOnlyList<ProcessTemplateExceptionWithFileInfo> exceptions, IReadOnlyList<T> processTemplates)
            : base(CreateCombinedMessage(exceptions))
        {
            Exceptions = exceptions;
            ProcessTemplates = processTemplates;
        }

        private static string CreateCombinedMessage(IEnumerable<ProcessTemplateExceptionWithFileInfo> exceptions)
        {
            // Failures a.ocl "bad" and b.ocl "x" give the header, "a.ocl: bad" and "b.ocl: x",
            // each on its own line; an empty list leaves only the header and its trailing newline.
            return "Error loading the following OCL files:\n" + string.Join("\n", exceptions.Select(e => $"{e.FileInfo.Name}: {e.Exception.Message}"));
        }
    }
}
