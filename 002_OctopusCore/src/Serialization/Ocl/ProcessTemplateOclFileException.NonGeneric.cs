/*
 * Exception that reports failures from loading several process template OCL files, keeping the
 * per-file exceptions and the related templates alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ProcessTemplates;

namespace Octopus.Core.Serialization.Ocl
{
    public class ProcessTemplateOclFileException : Exception
    {
        public IReadOnlyList<ProcessTemplateExceptionWithFileInfo> Exceptions { get; private set; }
        public IReadOnlyList<ProcessTemplate> ProcessTemplates { get; private set; }
        
        private static string CreateCombinedMessage(IEnumerable<ProcessTemplateExceptionWithFileInfo> exceptions)
        {
            // Builds a header line plus one "name: message" line per file, for example "a.ocl: Bad
            // block".
            return "Error loading the following OCL files:\n" + string.Join("\n", exceptions.Select(e => e.FileInfo.Name + ": " + e.Exception.Message));
        }
    }
}
