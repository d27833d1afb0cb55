/*
 * Locates the OCL file that holds a project template's variables. Both overloads resolve the fixed
 * file name "variables" under a template slug: one takes the slug from a git document context, the
 * other takes it directly.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents
{
    public class ProjectTemplateVariablesOclFileHandler : ProjectTemplateSingleDocumentOclFileHandler<ProjectTemplateVariables, ProjectTemplateVariablesIdentifier>
    {
        private const string FileName = "variables"; 
        
        public ProjectTemplateVariablesOclFileHandler(IOclHandler handler) : base(handler)
        {
        }
        
        /// <summary>
        /// Only project template contexts carry a slug, so any other context type throws an
        /// ArgumentException instead of resolving a file.
        /// </summary>
        protected override OclFileInfo GetOclFileInfo(GitDocumentContext context)
        {
            if (context is ProjectTemplateGitDocumentContext projectTemplateGitDocumentContext)
            {
                return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateGitDocumentContext.ProjectTemplateSlug);
            }

            throw new ArgumentException("Attempted to access a templated OCL file from a non template git document context");
        }

        protected override OclFileInfo GetOclFileInfo(ProjectTemplateSlug projectTemplateSlug)
        {
            return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateSlug);
        }
    }
}
