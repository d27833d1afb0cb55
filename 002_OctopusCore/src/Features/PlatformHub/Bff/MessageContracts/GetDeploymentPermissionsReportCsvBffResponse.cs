/*
 * Holds the permissions report flattened to one row per space, environment, project and user, with
 * readable names first and the matching IDs last, all as plain strings.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.PlatformHub.Bff.MessageContracts;

[MessageContract]
public class GetDeploymentPermissionsReportCsvBffResponse
{
    protected GetDeploymentPermissionsReportCsvBffResponse() {}

    public GetDeploymentPermissionsReportCsvBffResponse(
        List<DeploymentPermissionsReportCsvResult> results)
    {
        Results = results;
    }

    [Required]
    public List<DeploymentPermissionsReportCsvResult> Results { get; set; }

    /// <summary>
    /// IDs are plain strings here rather than typed values such as SpaceId or UserId, so every
    /// field of a row is text.
    /// </summary>
    public record DeploymentPermissionsReportCsvResult(
        string Space,
        string Environment,
        string Project,
        string UserDisplayName,
        string Username,
        string UserEmail,
        string SpaceId,
        string EnvironmentId,
        string ProjectId,
        string UserId
    );
}
