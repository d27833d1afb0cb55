/*
 * Carries a deployment-permissions report nested three levels deep: each environment result,
 * tagged with its space, lists project results, and each project lists the users who may deploy
 * it. The public constructor stores the given list as Results without copying it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

[MessageContract]
public class GetDeploymentPermissionsReportBffResponse
{
    /// <summary>
    /// Protected and parameterless, so only derived types or reflection-based code can create an
    /// empty instance, and Results stays null until it is assigned.
    /// </summary>
    protected GetDeploymentPermissionsReportBffResponse() {}

    public GetDeploymentPermissionsReportBffResponse(
        List<DeploymentPermissionsReportEnvironmentResult> results)
    {
        Results = results;
    }

    [Required]
    public List<DeploymentPermissionsReportEnvironmentResult> Results { get; set; }

    public record DeploymentPermissionsReportEnvironmentResult(
        string EnvironmentName,
        string EnvironmentId,
        SpaceId SpaceId,
        string SpaceName,
        DeploymentPermissionsReportProjectResult[] Projects
    );

    public record DeploymentPermissionsReportProjectResult(
        string ProjectName,
        string ProjectId,
        string ProjectLogo,
        string ProjectSlug,
        UserWithPermissionToDeploy[] Users
    );

    public record UserWithPermissionToDeploy(UserId UserId, string Username, string UserDisplayName, string UserEmail);
}
