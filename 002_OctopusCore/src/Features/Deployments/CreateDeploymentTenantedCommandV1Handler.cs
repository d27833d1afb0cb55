/*
 * Creates tenanted deployments of a release named by project name and version string. Handle
 * resolves the project and the release through the mediator and refreshes the release's variable
 * snapshot when asked. It then hands the project and release id to a TenantedDeploymentFactory and
 * returns each resulting deployment as an id and task id pair.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.Create;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.Deployments;

public class CreateDeploymentTenantedCommandV1Handler : IHandleCommand<CreateDeploymentTenantedCommandV1, CreateDeploymentTenantedResponseV1>
{
    private readonly IMediator mediator;
    private readonly ILogger log;
    private readonly IClock clock;

    public CreateDeploymentTenantedCommandV1Handler(IMediator mediator, ILogger log, IClock clock)
    {
        this.mediator = mediator;
        this.log = log;
        this.clock = clock;
    }

    public async Task<CreateDeploymentTenantedResponseV1> Handle(CreateDeploymentTenantedCommandV1 createDeploymentTenantedCommandV1, CancellationToken cancellationToken)
    {
        log.Information("Fetching project {Name}", createDeploymentTenantedCommandV1.ProjectName);
        var project = (await mediator.Request(
            new GetProjectByNameRequest(createDeploymentTenantedCommandV1.ProjectName), cancellationToken)).Resource;

        // The version string is parsed before any release lookup, and the release is found by
        // project name plus parsed version rather than by id.
        var parser = new OctopusVersionParser();
        var releaseVersion = parser.Parse(createDeploymentTenantedCommandV1.ReleaseVersion);
        log.Information("Fetching release {Version}", createDeploymentTenantedCommandV1.ReleaseVersion);

        var release = await GetRelease(createDeploymentTenantedCommandV1.ProjectName, releaseVersion, cancellationToken);

        // The flag is nullable, so only true triggers the refresh and both false and null skip it.
        if (createDeploymentTenantedCommandV1.UpdateVariableSnapshot == true)
        {
            log.Information("Updating the release variable snapshot with variables from the project");
            // The refreshed release replaces the fetched one, so the id that gets deployed comes
            // from the snapshot command's result. If the release is null, a null id is passed on.
            release = (await mediator.Do(new UpdateReleaseVariablesSnapshotCommandV1(createDeploymentTenantedCommandV1.SpaceId, release?.Id), cancellationToken)).Resource;
        }

        var deploymentsTask = await DeployRelease(createDeploymentTenantedCommandV1, project, release?.Id, cancellationToken);

        // Only the deployment id and task id of each created deployment are returned, in the order
        // the factory listed them.
        return new CreateDeploymentTenantedResponseV1(
            deploymentsTask.Select(deployment => new DeploymentServerTask(deployment.Id, deployment.TaskId)).ToArray()
        );
    }

    private async Task<ReleaseResource> GetRelease(ProjectName projectName, IVersion releaseVersion, CancellationToken cancellationToken)
    {
        return (await mediator.Request(new GetProjectReleaseByVersionRequest(projectName, releaseVersion), cancellationToken)).Resource;
    }

    private async Task<IReadOnlyList<DeploymentResource>> DeployRelease(CreateDeploymentTenantedCommandV1 tenantedCommandV1, ProjectResource project,
        ReleaseId releaseId, CancellationToken cancellationToken)
    {
        // A new factory is built for each call from the handler's mediator, logger and clock.
        var deployer = new TenantedDeploymentFactory(mediator, log, clock);
        return await deployer.DeployRelease(tenantedCommandV1, project, releaseId, cancellationToken);
    }
}
