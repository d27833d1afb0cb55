using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments;

public partial class GetDeploymentSummaryBffRequestHandler
{
    /// <summary>
    /// The deployment gives the release, project, process snapshot and execution plan; the change
    /// notes, which can be large, are read on their own from the stored document.
    /// </summary>
    public async Task<GetDeploymentSummaryBffResponse> Handle(GetDeploymentSummaryBffRequest request, CancellationToken cancellationToken)
    {
        var deployment = await deployments.GetAsync(request.Id, cancellationToken);
        var changesMarkdown = await GetLargeJsonValue<Octopus.Core.Model.Projects.Deployment, DeploymentId>(queryExecutor, request.Id, ChangesMarkdownPath, cancellationToken);

        return new GetDeploymentSummaryBffResponse(deployment.SpaceId,
            changesMarkdown!,
            deployment.ReleaseId,
            deployment.ProjectId,
            string.IsNullOrEmpty(deployment.DeploymentProcessId) ? null! : new DeploymentProcessId(deployment.DeploymentProcessId),
            deployment.ExecutionPlanLogContext);
    }
}
