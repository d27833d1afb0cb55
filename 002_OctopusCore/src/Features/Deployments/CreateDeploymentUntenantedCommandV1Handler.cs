/*
 * Creates untenanted deployments of a release given by project name and version string. Handle
 * resolves the project and then the release through mediator requests, and refreshes the release
 * variable snapshot when asked. It passes the project and release id to an
 * UntenantedDeploymentFactory, and each deployment it returns becomes an id and task id pair in
 * the response.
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

public class CreateDeploymentUntenantedCommandV1Handler : IHandleCommand<CreateDeploymentUntenantedCommandV1, CreateDeploymentUntenantedResponseV1>
{
    private readonly IMediator mediator;
    private readonly ILogger log;
    private readonly IClock clock;

    public CreateDeploymentUntenantedCommandV1Handler(IMediator mediator, ILogger log, IClock clock)
    {
        this.mediator = mediator;
        this.log = log;
        this.clock = clock;
    }

    public async Task<CreateDeploymentUntenantedResponseV1> Handle(CreateDeploymentUntenantedCommandV1 createDeploymentUntenantedCommandV1, CancellationToken cancellationToken)
    {
        log.Information("Fetching project {Name}", createDeploymentUntenantedCommandV1.ProjectName);
        var project = (await mediator.Request(
                new GetProjectByNameRequest(createDeploymentUntenantedCommandV1.ProjectName), cancellationToken))
            .Resource;

        // Parsing happens before the release lookup, which matches on project name and parsed
        // version.
        var parser = new OctopusVersionParser();
        var releaseVersion = parser.Parse(createDeploymentUntenantedCommandV1.ReleaseVersion);
        log.Information("Fetching release {Version}", createDeploymentUntenantedCommandV1.ReleaseVersion);

        var release = await GetRelease(createDeploymentUntenantedCommandV1.ProjectName, releaseVersion, cancellationToken);

        // UpdateVariableSnapshot is nullable, so the refresh runs only for true and is skipped for
        // both false and null.
        if (createDeploymentUntenantedCommandV1.UpdateVariableSnapshot == true)
        {
            log.Information("Updating the release variable snapshot with variables from the project");
            // From here on, release is the snapshot command's result and its id is what gets
            // deployed. A null release yields a null id rather than an exception.
            release = (await mediator.Do(new UpdateReleaseVariablesSnapshotCommandV1(createDeploymentUntenantedCommandV1.SpaceId, release?.Id), cancellationToken)).Resource;
        }

        var deploymentsTask = await DeployRelease(createDeploymentUntenantedCommandV1, project, release?.Id, cancellationToken);

        // The response keeps just each deployment's id and task id, in the factory's order.
        return new CreateDeploymentUntenantedResponseV1(
            deploymentsTask.Select(deployment => new DeploymentServerTask(deployment.Id, deployment.TaskId)).ToArray()
        );
    }
    
    private async Task<ReleaseResource> GetRelease(ProjectName projectName, IVersion releaseVersion, CancellationToken cancellationToken)
    {
        return (await mediator.Request(new GetProjectReleaseByVersionRequest(projectName, releaseVersion), cancellationToken)).Resource;
    }

    private async Task<IReadOnlyList<DeploymentResource>> DeployRelease(CreateDeploymentUntenantedCommandV1 untenantedCommandV1, ProjectResource project, ReleaseId releaseId, CancellationToken cancellationToken)
    {
        // The factory is created fresh for each call and shares this handler's mediator, logger
        // and clock.
        var deployer = new UntenantedDeploymentFactory(mediator, log, clock);
        return await deployer.DeployRelease(untenantedCommandV1, project, releaseId, cancellationToken);
    }
}
