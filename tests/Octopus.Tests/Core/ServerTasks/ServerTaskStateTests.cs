/*
 * Checks two task-state rules. A task in the New state is not counted as completed. A deployment
 * recorded through Deployment.CompletedDeployment returns a server task that is already in the
 * Success state. The project, release and environment are minimal in-memory models with fixed ids.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Tests.Core.ServerTasks;

public class ServerTaskStateTests
{
    [Fact]
    public void A_new_task_has_not_completed_and_a_recorded_deployment_is_still_created_finished()
    {
        // New has to report not completed, which separates it from the finished state checked at
        // the end.
        Assert.False(ServerTaskState.New.IsCompleted());

        var space = new SpaceId("Spaces-1");
        var project = new Project(space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        var release = new Release(new ReleaseId("Releases-1"), space, new ProjectId("Projects-1"), new ChannelId("Channels-1"), "1.0.0", new ReleaseDeploymentSettings(), null, null, null);
        var environment = new StaticDeploymentEnvironment(space, new DeploymentEnvironmentId("Environments-1"), "Production", "production");

        // Only the task half of the returned tuple is used. Its state must already be Success when
        // it comes back from the same call that creates the deployment.
        var (_, task) = Deployment.CompletedDeployment(new DeploymentId("Deployments-1"), "Deploy", project, release, "deploymentprocess-Projects-1", environment, null!,
            new ServerTaskId("ServerTasks-1"), null, null, new ReferenceCollection(), new ReferenceCollection(), false, false, false, "");

        Assert.Equal(ServerTaskState.Success, task.State);
    }
}
