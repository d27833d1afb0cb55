/*
 * Converts a project's deployment settings to and from OCL. Writing serializes the model as is and
 * does not check the context. Reading throws DomainException unless the context is a project Git
 * context. It then sets space, project and an identifier built from the project and the Git ref.
 */
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class DeploymentSettingsOclTransform : IOclTransform<DeploymentSettings>
{
    readonly IOclSerializer oclSerializer;

    public DeploymentSettingsOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(DeploymentSettings model, GitDocumentContext context, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return oclSerializer.Serialize(model);
    }

    public async Task<DeploymentSettings> TransformFromOcl(string ocl, GitDocumentContext context, GitRef gitRef, OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        if (context is not ProjectGitDocumentContext projectContext)
        {
            throw new DomainException("Deployment settings must belong to a project.");
        }

        var deploymentSettings = oclSerializer.Deserialize<DeploymentSettings>(ocl);
        deploymentSettings.ChangeSpaceId(projectContext.SpaceId);
        // The ID depends only on the project and the Git ref, so any ID written in the OCL is
        // discarded.
        deploymentSettings.Id = new DeploymentSettingsGitId(projectContext.ProjectId, gitRef);
        deploymentSettings.ProjectId = projectContext.ProjectId;

        return deploymentSettings;
    }
}
