/*
 * Tests trigger command validation in two cases: a trigger for a project that does not exist, and
 * the channel checks for a create-release action. The stores are substitutes whose
 * WithQueryContext returns the store itself. The commands are substitutes that always name
 * Projects-1 and the trigger nightly, and carry the action under test.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using Octopus.Core.Features.ProjectTriggers.Validation;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers;

namespace Octopus.Tests.Core;

public class ProjectTriggerValidationTests
{
    static readonly SpaceId Space = new("Spaces-1");

    /// <summary>
    /// Any WithQueryContext call hands back the same substitute, so lookups set up on it still
    /// answer after a query context is applied.
    /// </summary>
    static IReadOnlyDocumentStore<T, string> Store<T>() where T : class, Octopus.Data.Model.IId<string>
    {
        var store = Substitute.For<IReadOnlyDocumentStore<T, string>>();
        store.WithQueryContext(default!, default).ReturnsForAnyArgs(store);
        return store;
    }

    static IProjectTriggerCommand Command(TriggerActionResource action)
    {
        var command = Substitute.For<IProjectTriggerCommand>();
        command.ProjectId.Returns(new ProjectId("Projects-1"));
        command.Name.Returns("nightly");
        command.Action.Returns(action);
        return command;
    }

    [Fact]
    public async Task Trigger_validation_refuses_a_trigger_whose_project_does_not_exist()
    {
        var projects = Store<Project>();
        // The project lookup yields null, which is the case under test. Every other dependency of
        // the runner is an empty substitute.
        projects.GetOrNullAsync("Projects-1", Arg.Any<CancellationToken>()).Returns((Project)null!);
        var runner = new TriggerCommandValidationRunner(projects, Substitute.For<IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>>(),
            Store<Channel>(), Substitute.For<IReadOnlyDocumentStore<Runbook, RunbookIdentifier>>(), Store<ProjectTrigger>(),
            Store<Octopus.Core.Model.Lifecycles.Lifecycle>(), Store<Octopus.Core.Model.Environments.StaticDeploymentEnvironment>(),
            Substitute.For<Octopus.Core.Features.ProcessTemplates.IProcessTemplateStepExpander>(), Substitute.For<Octopus.Core.Features.Tags.ICanonicalTagNameMapper>());

        var error = await Assert.ThrowsAsync<DomainException>(() => runner.Validate(Command(new CreateReleaseActionResource()), CancellationToken.None));

        // The message must name the missing id as well as say it does not exist.
        Assert.Contains("Projects-1", error.Message);
        Assert.Contains("does not exist", error.Message);
    }

    [Fact]
    public async Task Create_release_trigger_needs_a_channel_and_one_of_its_own_project()
    {
        var channels = Store<Channel>();
        var foreign = new Channel(Space, new ChannelId("Channels-2"), "other", "Other") { ProjectId = new ProjectId("Projects-2") };
        channels.GetOrNullAsync("Channels-2", Arg.Any<CancellationToken>()).Returns(foreign);
        var validator = new CreateReleaseActionValidator(channels, Store<ProjectTrigger>());

        // A create-release action with no ChannelId at all is refused.
        var noChannel = await Assert.ThrowsAsync<DomainException>(() => validator.Validate(Command(new CreateReleaseActionResource()), CancellationToken.None));
        // Channels-9 is not set up on the store, so it is treated as absent.
        var missing = await Assert.ThrowsAsync<DomainException>(() => validator.Validate(Command(new CreateReleaseActionResource { ChannelId = new ChannelId("Channels-9") }), CancellationToken.None));
        // Channels-2 exists but belongs to Projects-2, while the command is for Projects-1.
        var otherProject = await Assert.ThrowsAsync<DomainException>(() => validator.Validate(Command(new CreateReleaseActionResource { ChannelId = new ChannelId("Channels-2") }), CancellationToken.None));

        Assert.Contains("valid channel reference", noChannel.Message);
        Assert.Contains("does not exist", missing.Message);
        Assert.Contains("different project", otherProject.Message);
    }
}
