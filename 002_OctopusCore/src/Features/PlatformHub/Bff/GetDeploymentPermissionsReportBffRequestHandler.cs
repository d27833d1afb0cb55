/*
 * Builds a nested report of who may deploy where. It asks the permissions service about the
 * requested environments and keeps only the records that allow deployment. It groups them by
 * environment and project space, then by project, and lists the users under each project. All
 * grouping runs in memory with LINQ over the returned records, and the handler holds no state
 * besides the injected service.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.PlatformHub.Bff.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.PlatformHub.Bff
{
    public class GetDeploymentPermissionsReportBffRequestHandler(
        IDeploymentPermissionsService deploymentPermissionsService) : IHandleRequest<GetDeploymentPermissionsReportBffRequest, GetDeploymentPermissionsReportBffResponse>
    {
        public async Task<GetDeploymentPermissionsReportBffResponse> Handle(GetDeploymentPermissionsReportBffRequest bffRequest, CancellationToken cancellationToken)
        {
            var records =
                await deploymentPermissionsService.DetermineWhoCanDeployToEnvironments(
                    bffRequest.EnvironmentIds, cancellationToken);
            // Records with CanDeploy false are dropped here, so an environment where nobody can
            // deploy produces no group at all rather than an empty entry.
            var withPermissionToDeploy = records.Where(r => r.CanDeploy);

            // The key is an anonymous type, so groups are formed by value equality over all four
            // fields; the same environment ID under two project spaces yields two separate groups.
            var byEnvironment = withPermissionToDeploy.GroupBy(r => new
            {
                r.EnvironmentId,
                r.EnvironmentName,
                r.ProjectSpaceId,
                r.ProjectSpaceName
            });

            // The inner ToArray calls and the outer ToList run the deferred Where and GroupBy
            // chain once, here, before the response is returned. Nothing deduplicates users, so a
            // user appears under a project once for each matching record.
            return new GetDeploymentPermissionsReportBffResponse(
                byEnvironment.Select(envGroup => new GetDeploymentPermissionsReportBffResponse.DeploymentPermissionsReportEnvironmentResult(
                    envGroup.Key.EnvironmentName,
                    envGroup.Key.EnvironmentId,
                    envGroup.Key.ProjectSpaceId,
                    envGroup.Key.ProjectSpaceName,
                    envGroup.GroupBy(r => new
                    {
                        r.ProjectId,
                        r.ProjectName,
                        r.ProjectLogo,
                        r.ProjectSlug
                    }).Select(projGroup => new GetDeploymentPermissionsReportBffResponse.DeploymentPermissionsReportProjectResult(
                        projGroup.Key.ProjectName,
                        projGroup.Key.ProjectId,
                        projGroup.Key.ProjectLogo,
                        projGroup.Key.ProjectSlug,
                        projGroup.Select(r => new GetDeploymentPermissionsReportBffResponse.UserWithPermissionToDeploy(r.UserId, r.Username, r.UserDisplayName, r.UserEmail)).ToArray())).ToArray())).ToList());
        }
    }
}
