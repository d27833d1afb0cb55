/*
 * Converts TemplatedProjectValues to and from OCL using the OCL serializer. Writing serializes the
 * model as it stands. Reading deserializes into a temporary object, then builds a new instance
 * whose git ID, project ID and space ID come from the document context and git ref, not from the
 * OCL text. It then copies the parameter, package parameter and project parameter values across
 * one by one. The context must be a ProjectGitDocumentContext, or the cast throws.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Serialization.Ocl.Transformation.Transforms;

public class TemplatedProjectValuesOclTransform : IOclTransform<TemplatedProjectValues>
{
    private readonly IOclSerializer oclSerializer;

    public TemplatedProjectValuesOclTransform(IOclSerializer oclSerializer)
    {
        this.oclSerializer = oclSerializer;
    }

    public async Task<string> TransformToOcl(TemplatedProjectValues model, GitDocumentContext context,
        OclFileInfo fileInfo, CancellationToken cancellationToken)
    {
        // Awaits an already-completed task, so no asynchronous work happens and the token is never
        // checked.
        await Task.FromResult(cancellationToken);

        return oclSerializer.Serialize(model);
    }

    public async Task<TemplatedProjectValues> TransformFromOcl(string ocl, GitDocumentContext context,
        CalvaDor.MessageContracts.Git.GitRef gitRef,
        OclFileInfo fileInfo,
        CancellationToken cancellationToken)
    {
        await Task.FromResult(cancellationToken);

        var serializedTemplatedProjectValues = oclSerializer.Deserialize<TemplatedProjectValues>(ocl);

        // The project ID is derived from the context's Id value, not from the OCL.
        var projectId = context.Id.Value.ToProjectId();

        // Throws InvalidCastException for any other context type.
        var projectGitDocumentContext = (ProjectGitDocumentContext)context;
        var templatedProjectValues = new TemplatedProjectValues(
            new TemplatedProjectValuesGitId(projectId, gitRef),
            projectId,
            projectGitDocumentContext.SpaceId);

        // Values are added through the Add methods rather than assigned, so the new instance
        // receives each one individually.
        foreach (var stringValue in serializedTemplatedProjectValues.ParameterValues)
        {
            templatedProjectValues.AddParameterValue(stringValue);
        }

        foreach (var packageValue in serializedTemplatedProjectValues.PackageParameterValues)
        {
            templatedProjectValues.AddPackageParameterValue(packageValue);
        }

        foreach (var projectValue in serializedTemplatedProjectValues.ProjectParameterValues)
        {
            templatedProjectValues.AddProjectParameterValue(projectValue);
        }

        return templatedProjectValues;
    }
}
