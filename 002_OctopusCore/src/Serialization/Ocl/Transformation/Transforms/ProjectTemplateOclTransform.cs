/*
 * Converts a project template to and from OCL, and writing serializes the model unchanged. Reading
 * takes the slug from the name of the folder that holds the file, not from the file name. It
 * checks that slug's length before deserializing, limits the template name to 200 characters, and
 * sets the ID and slug from the folder name.
 */
using System.IO;
using Octopus.Core.Git;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Core.Validation;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProjectTemplateOclTransform(IOclSerializer oclSerializer) : IOclTransform<ProjectTemplate>
{
    public async Task<string> TransformToOcl(ProjectTemplate model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.FromResult(cancellationToken);

        return oclSerializer.Serialize(model);
    }

    public async Task<ProjectTemplate> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.FromResult(cancellationToken);

        // For a file inside a folder named 'web-app', the slug is 'web-app'. No lowercasing
        // happens here, unlike the transforms that use the file name.
        var projectTemplateSlug = Path.GetFileName(fileInfo.DirectoryName);

        ProjectTemplateSlugValidator.EnsureSlugDoesNotExceedMaximumLength(projectTemplateSlug);

        var projectTemplate = oclSerializer.Deserialize<ProjectTemplate>(ocl);

        Ensure.LengthIsNotGreaterThan(projectTemplate.Name, 200, "Name");

        projectTemplate.SetId(new ProjectTemplateIdentifier(gitRef, projectTemplateSlug.ToProjectTemplateSlug()));
        projectTemplate.ChangeSlug(projectTemplateSlug);

        return projectTemplate;
    }
}
