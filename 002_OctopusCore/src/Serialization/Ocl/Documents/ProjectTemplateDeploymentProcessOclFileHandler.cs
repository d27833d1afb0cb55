/*
 * Places a project template's deployment process in a file with the fixed name deployment_process
 * inside that template's folder. It gives this location to its base class through two overrides.
 * One override builds the location from a slug directly; the other takes a Git document context,
 * which must be a project template context.
 */
using System;
using Octopus.Core.Git;
using Octopus.Core.Git.Transactions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Git.Repositories;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Documents;

public class ProjectTemplateDeploymentProcessOclFileHandler : ProjectTemplateSingleDocumentOclFileHandler<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier>
{
    const string FileName = "deployment_process";

    public ProjectTemplateDeploymentProcessOclFileHandler(IOclHandler handler) : base(handler)
    { }

    protected override OclFileInfo GetOclFileInfo(GitDocumentContext context)
    {
        // Any other context type carries no template slug to build the path from, so it is
        // rejected with an ArgumentException.
        if (context is ProjectTemplateGitDocumentContext projTemplContext)
        {
            return ProjectTemplateOclFileInfo.FromFileName(FileName, projTemplContext.ProjectTemplateSlug);
        }

        throw new ArgumentException("Attempted to access a templated OCL file from a non template git document context");
    }

    protected override OclFileInfo GetOclFileInfo(ProjectTemplateSlug projectTemplateSlug)
    {
        return ProjectTemplateOclFileInfo.FromFileName(FileName, projectTemplateSlug);
    }
}
