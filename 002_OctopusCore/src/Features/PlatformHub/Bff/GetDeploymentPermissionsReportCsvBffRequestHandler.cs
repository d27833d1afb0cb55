/*
 * Produces the same permission data as flat rows for CSV export. It queries the permissions
 * service, keeps only records with CanDeploy set, and maps each record to one row without
 * grouping.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    public class GetDeploymentPermissionsReportCsvBffRequestHandler(
        IDeploymentPermissionsService deploymentPermissionsService) : IHandleRequest<GetDeploymentPermissionsReportCsvBffRequest, GetDeploymentPermissionsReportCsvBffResponse>
    {
        public async Task<GetDeploymentPermissionsReportCsvBffResponse> Handle(GetDeploymentPermissionsReportCsvBffRequest bffRequest, CancellationToken cancellationToken)
        {
            var records = await deploymentPermissionsService.DetermineWhoCanDeployToEnvironments(
                    bffRequest.EnvironmentIds, cancellationToken);
            var withPermissionToDeploy = records.Where(r => r.CanDeploy);
            // Each row repeats the project space, environment and project names beside their IDs.
            // ProjectSpaceId and UserId are unwrapped with .Value, while EnvironmentId and
            // ProjectId are passed through as they are.
            return new GetDeploymentPermissionsReportCsvBffResponse(withPermissionToDeploy.Select(r => new GetDeploymentPermissionsReportCsvBffResponse.DeploymentPermissionsReportCsvResult(
                r.ProjectSpaceName,
                r.EnvironmentName,
                r.ProjectName,
                r.UserDisplayName,
                r.Username,
                r.UserEmail,
                r.ProjectSpaceId.Value,
                r.EnvironmentId,
                r.ProjectId,
                r.UserId.Value)).ToList());
        }
    }
}
