/*
 * Converts a project template's deployment process to and from OCL. Writing dehydrates steps keyed
 * by the context ID, replaces action ID references with slugs, and serializes, with no check on
 * the context type. Reading throws DomainException unless the context is a project template Git
 * context. It then builds an identifier from the template slug and Git ref, and hydrates steps.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class ProjectTemplateDeploymentProcessOclTransform : IOclTransform<ProjectTemplateDeploymentProcess>
{
    readonly IOclSerializer oclSerializer;
    private readonly IStepsHydrator stepsHydrator;

    public ProjectTemplateDeploymentProcessOclTransform(IOclSerializer oclSerializer,
        IStepsHydrator stepsHydrator)
    {
        this.oclSerializer = oclSerializer;
        this.stepsHydrator = stepsHydrator;
    }

    public async Task<string> TransformToOcl(ProjectTemplateDeploymentProcess model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        // The slug rewrite below changes the caller's model in place. It runs after dehydration so
        // that its changes reach the serialized output.
        await stepsHydrator.DehydrateSteps(model, context.Id, cancellationToken);

        // Patch older bug that used action ID instead of the slug
        ActionIdPolyfillHelper.PolyfillActionIdsWithSlugs(model.AllActions);


        return oclSerializer.Serialize(model);
    }

    public async Task<ProjectTemplateDeploymentProcess> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        if (context is not ProjectTemplateGitDocumentContext projectTemplateContext)
        {
            throw new DomainException("Cannot access project template deployment process outside a project template git context.");
        }

        var deserializedProcess = oclSerializer.Deserialize<ProjectTemplateDeploymentProcess>(ocl);

        // The identifier comes from the context's template slug, not from the file name. It is
        // applied through an interface cast before steps are hydrated.
        var processId = new ProjectTemplateDeploymentProcessIdentifier(projectTemplateContext.ProjectTemplateSlug, gitRef);

        ((ICanChangeProjectTemplateDeploymentProcessId)deserializedProcess).ChangeId(processId);

        await stepsHydrator.HydrateSteps(deserializedProcess, context.Id, cancellationToken);

        return deserializedProcess;
    }
}
