/*
 * Converts a project template's parameter set to and from OCL, and writing serializes it
 * unchanged. Reading throws DomainException unless the context is a project template Git context.
 * The identifier is built from the context's template slug and the Git ref, so the file name plays
 * no part.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProjectTemplateParameterSetOclTransform : IOclTransform<ProjectTemplateParameterSet>
{
    readonly IOclSerializer oclSerializer;

    public ProjectTemplateParameterSetOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(ProjectTemplateParameterSet model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return oclSerializer.Serialize(model);
    }

    public async Task<ProjectTemplateParameterSet> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (context is not ProjectTemplateGitDocumentContext projectTemplateContext)
        {
            throw new DomainException("Cannot access project template parameter sets outside a project template git context.");
        }

        var parameterSet = oclSerializer.Deserialize<ProjectTemplateParameterSet>(ocl);

        // Any ID present in the OCL is overwritten here. The result is keyed only by the template
        // slug and the ref.
        parameterSet.Id = new ProjectTemplateParameterSetIdentifier(projectTemplateContext.ProjectTemplateSlug, gitRef);

        return parameterSet;
    }
}
