/*
 * Tests the ephemeral environment rules for marking a failed project provisioning as successful
 * and for retrying provisioning. Each test builds a fresh ephemeral environment under a parent
 * environment and sets its state through the model's own methods. It then checks one of three
 * things: the per-project status that results, the exception thrown, or whether the command
 * handler saved the environment through a substituted document store.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.EphemeralEnvironments;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core;

public class EphemeralEnvironmentTests
{
    static readonly SpaceId Space = new("Spaces-1");
    static readonly Project Project = new(Space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");

    /// <summary>
    /// Builds a new instance on each call, so state changed in one test never reaches another. Its
    /// id, Environments-2, is the one the commands target.
    /// </summary>
    static EphemeralDeploymentEnvironment Ephemeral() => new(Space, new DeploymentEnvironmentId("Environments-2"),
        new ParentDeploymentEnvironment(Space, new DeploymentEnvironmentId("Environments-1"), "Previews", "previews"), "pr-42", "pr-42", DateTimeOffset.UtcNow);

    /// <summary>
    /// Returns the environment store with the handler so a test can check whether Update was
    /// called. Both stores answer lookups only for Projects-1 and for this environment's id.
    /// </summary>
    static (MarkEphemeralEnvironmentProvisioningSuccessfulCommandHandler, IDocumentStore<DeploymentEnvironmentBase, string>) Handler(DeploymentEnvironmentBase environment)
    {
        var projects = Substitute.For<IReadOnlyDocumentStore<Project, string>>();
        projects.GetAsync("Projects-1", Arg.Any<CancellationToken>()).Returns(Project);
        var environments = Substitute.For<IDocumentStore<DeploymentEnvironmentBase, string>>();
        environments.GetAsync(environment.Id, Arg.Any<CancellationToken>()).Returns(environment);
        return (new MarkEphemeralEnvironmentProvisioningSuccessfulCommandHandler(projects, environments), environments);
    }

    static MarkEphemeralEnvironmentProvisioningSuccessfulCommand Command(string environmentId) => new(Space, new ProjectId("Projects-1"), new DeploymentEnvironmentId(environmentId));

    [Fact]
    public async Task Marking_a_failed_provisioning_successful_saves_the_environment_with_the_project_provisioned()
    {
        var environment = Ephemeral();
        // The project is first put into the failed state, because the handler accepts a change to
        // successful only from a failure.
        environment.ProjectProvisioningFailed(Project, "runbook failed", Substitute.For<Octopus.Time.IClock>());
        var (handler, store) = Handler(environment);

        await handler.Handle(Command("Environments-2"), CancellationToken.None);

        // The handler changes the same instance the store returned, so the status can be read
        // straight off it.
        Assert.Equal(EphemeralEnvironmentProjectStatus.Provisioned, environment.GetProvisioningStatusForProject(Project));
        await store.Received(1).Update(environment, Arg.Any<CancellationToken>());
    }

    [Fact]
    public async Task Marking_provisioning_successful_is_refused_unless_it_failed_and_for_a_static_environment()
    {
        // This environment has never failed, so marking it successful is an invalid status change.
        var (notFailed, notFailedStore) = Handler(Ephemeral());
        var (staticEnvironment, staticStore) = Handler(new StaticDeploymentEnvironment(Space, new DeploymentEnvironmentId("Environments-3"), "Production", "production"));

        await Assert.ThrowsAsync<EphemeralEnvironmentStatusChangeException>(() => notFailed.Handle(Command("Environments-2"), CancellationToken.None));
        // A static environment is refused with a different exception type from the ephemeral case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => staticEnvironment.Handle(Command("Environments-3"), CancellationToken.None));
        // Neither refused command may reach the store, so a rejected change is never persisted.
        await notFailedStore.DidNotReceiveWithAnyArgs().Update(default!, default);
        await staticStore.DidNotReceiveWithAnyArgs().Update(default!, default);
    }

    [Fact]
    public void Retrying_a_failed_provisioning_is_refused_once_the_environment_is_deprovisioning()
    {
        var clock = Substitute.For<Octopus.Time.IClock>();
        var environment = Ephemeral();
        environment.ProjectProvisioningFailed(Project, "runbook failed", clock);
        // Deprovisioning after the failure is what makes the retry below illegal.
        environment.Deprovision();

        Assert.Throws<DomainException>(() => environment.RetryProjectProvisioning(null, Substitute.For<RunbookRun>(), Project));
        // The refused retry leaves the recorded failure in place.
        Assert.Equal(EphemeralEnvironmentProjectStatus.ProvisioningFailed, environment.GetProvisioningStatusForProject(Project));

        // A failed teardown is not a provisioning retry, so the caller can go on to retry the teardown.
        var tearingDown = Ephemeral();
        tearingDown.ProjectDeprovisioningFailed(Project, "teardown failed", clock);
        tearingDown.Deprovision();
        // For the failed teardown the retry returns false rather than throwing.
        Assert.False(tearingDown.RetryProjectProvisioning(null, Substitute.For<RunbookRun>(), Project));
    }
}
