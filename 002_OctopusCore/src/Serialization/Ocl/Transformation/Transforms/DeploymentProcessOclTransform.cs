/*
 * Converts a project's deployment process to and from OCL, and both directions throw
 * DomainException unless the context is a project Git context. Reading deserializes the text,
 * stamps space, Git-based identifier and owner from the context, and then hydrates steps. Writing
 * dehydrates steps, replaces action ID references in action properties with slugs, and then
 * serializes.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class DeploymentProcessOclTransform : IOclTransform<DeploymentProcess>
{
    readonly IOclSerializer oclSerializer;
    private readonly IStepsHydrator stepsHydrator;

    public DeploymentProcessOclTransform(IOclSerializer oclSerializer,
        IStepsHydrator stepsHydrator)
    {
        this.oclSerializer = oclSerializer;
        this.stepsHydrator = stepsHydrator;
    }

    public async Task<DeploymentProcess> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        if (context is not ProjectGitDocumentContext projectContext)
        {
            throw new DomainException("Deployment processes must belong to a project.");
        }

        // No identity is taken from the OCL: space, ID and owner all come from the project
        // context, and they are set before steps are hydrated.
        var deploymentProcess = oclSerializer.Deserialize<DeploymentProcess>(ocl);
        deploymentProcess.ChangeSpaceId(projectContext.SpaceId);
        deploymentProcess.Id = new DeploymentProcessGitId(projectContext.ProjectId, gitRef);
        deploymentProcess.OwnerId = projectContext.ProjectId.Value;

        await stepsHydrator.HydrateSteps(deploymentProcess, projectContext.ProjectId, cancellationToken);

        return deploymentProcess;
    }

    public async Task<string> TransformToOcl(DeploymentProcess model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        if (context is not ProjectGitDocumentContext projectContext)
        {
            throw new DomainException("Deployment processes must belong to a project.");
        }

        await stepsHydrator.DehydrateSteps(model, projectContext.ProjectId, cancellationToken);


        // This runs after dehydration and changes the caller's model in place. Any property value
        // that contains another action's ID string has each occurrence replaced by that action's
        // slug. Actions whose ID equals their slug are skipped.
        ActionIdPolyfillHelper.PolyfillActionIdsWithSlugs(model.GetAllResolvedActions());


        return oclSerializer.Serialize(model);
    }
}
