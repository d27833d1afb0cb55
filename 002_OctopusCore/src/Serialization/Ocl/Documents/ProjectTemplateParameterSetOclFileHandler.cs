/*
 * Locates a project template's parameter set as the parameters file inside its
 * project-templates/{slug} folder, for the single-document base handler to read, write and delete.
 * The context overload needs a ProjectTemplateGitDocumentContext and throws ArgumentException
 * otherwise. The slug overload serves removal, where only the document's own slug is available.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.ProjectTemplates;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectTemplateParameterSetOclFileHandler
        : ProjectTemplateSingleDocumentOclFileHandler<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier>
    {
        private const string FileName = "parameters";

        public ProjectTemplateParameterSetOclFileHandler(IOclHandler handler) : base(handler)
        {
        }

        protected override OclFileInfo GetOclFileInfo(GitDocumentContext context)
        {
            if (context is ProjectTemplateGitDocumentContext projectTemplateContext)
                return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateContext.ProjectTemplateSlug);
            throw new ArgumentException(
                "Attempted to access a project template parameter OCL file from a non template git document context");
        }

        protected override OclFileInfo GetOclFileInfo(ProjectTemplateSlug projectTemplateSlug)
        {
            return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateSlug);
        }
    }
}
