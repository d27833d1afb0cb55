/*
 * Combines per-file project template load failures into one exception whose message lists each
 * file as "name: message", and also carries a list of ProjectTemplate objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.ProjectTemplates;

namespace Octopus.Core.Serialization.Ocl
{
    public class ProjectTemplateOclFileException : Exception
    {
        public IReadOnlyList<ProjectTemplateExceptionWithFileInfo> Exceptions { get; private set; }
        public IReadOnlyList<ProjectTemplate> ProjectTemplates { get; private set; }

        public ProjectTemplateOclFileException(IReadOnlyList<ProjectTemplateExceptionWithFileInfo> exceptions, IReadOnlyList<ProjectTemplate> projectTemplates)
            : base(CreateCombinedMessage(exceptions))
        {
            Exceptions = exceptions;
            ProjectTemplates = projectTemplates;
        }

        private static string CreateCombinedMessage(IEnumerable<ProjectTemplateExceptionWithFileInfo> exceptions)
        {
            // Runs in the base constructor call before the body, so a null exceptions list makes
            // Select throw ArgumentNullException before any property is set.
            return "Error loading the following OCL files:\n" + string.Join("\n", exceptions.Select(e => $"{e.FileInfo.Name}: {e.Exception.Message}"));
        }
    }
}
