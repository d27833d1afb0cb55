/*
 * Places a project template's variable set in the variables file of its project-templates/{slug}
 * folder, supplying both path lookups the single-document base handler needs. Reads and writes go
 * through the context overload, which accepts only a ProjectTemplateGitDocumentContext and
 * otherwise throws ArgumentException. Removal uses the slug overload with the document's slug.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.ProjectTemplates;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectTemplateVariableSetOclFileHandler
        : ProjectTemplateSingleDocumentOclFileHandler<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier>
    {
        private const string FileName = "variables";

        public ProjectTemplateVariableSetOclFileHandler(IOclHandler handler) : base(handler)
        {
        }

        protected override OclFileInfo GetOclFileInfo(GitDocumentContext context)
        {
            if (context is ProjectTemplateGitDocumentContext projectTemplateContext)
                return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateContext.ProjectTemplateSlug);
            throw new ArgumentException(
                "Attempted to access a templated OCL file from a non template git document context");
        }

        protected override OclFileInfo GetOclFileInfo(ProjectTemplateSlug projectTemplateSlug)
        {
            return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateSlug);
        }
    }
}
