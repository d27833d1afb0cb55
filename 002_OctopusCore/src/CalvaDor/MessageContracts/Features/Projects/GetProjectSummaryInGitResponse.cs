using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects;

/// <summary>
/// Whether the project has runbooks, a deployment process with steps, and a successful deployment.
/// </summary>
[MessageContract]
public class GetProjectSummaryInGitResponse
{
    protected GetProjectSummaryInGitResponse()
    {
    }

    public GetProjectSummaryInGitResponse(bool hasRunbooks, bool hasDeploymentProcess, bool hasBeenSuccessfullyDeployed)
    {
        HasRunbooks = hasRunbooks;
        HasDeploymentProcess = hasDeploymentProcess;
        HasBeenSuccessfullyDeployed = hasBeenSuccessfullyDeployed;
    }

    [Required]
    public bool HasRunbooks { get; set; }

    [Required]
    public bool HasDeploymentProcess { get; set; }

    [Required]
    public bool HasBeenSuccessfullyDeployed { get; set; }
}
