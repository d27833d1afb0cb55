/*
 * Tests that ModifyChannelCommandHandler resolves a lifecycle given by name: a lookup by id finds
 * nothing, and the query store holds one lifecycle named Production with id Lifecycles-7. The
 * handler must store that id on the channel. The other dependencies are bare substitutes. The
 * validator returns an empty ValidationResult for the fetched channel, so validation raises no
 * errors.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using FluentValidation.Results;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Validation;

namespace Octopus.Tests.Core.Projects;

public class ModifyChannelCommandHandlerTests
{
    [Fact]
    public async Task A_lifecycle_given_by_name_is_found_and_stored_by_its_id()
    {
        var space = new SpaceId("Spaces-1");
        var channel = new Channel(space, new ChannelId("Channels-1"), "release", "Release");
        var channels = Substitute.For<IDocumentStore<Channel, string>>();
        // GetAsync hands back this instance, so the assertion reads the channel the handler
        // changed.
        channels.GetAsync("Channels-1", Arg.Any<CancellationToken>()).Returns(channel);
        var lifecycles = Substitute.For<IReadOnlyDocumentStore<Lifecycle, string>>();
        lifecycles.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string>()).Returns(lifecycles);
        // No lifecycle comes back for any id lookup, so Production cannot match as an id and only
        // a match by name can give the expected id.
        lifecycles.TryGetManyAsync(Arg.Any<IReadOnlyCollection<string>>(), Arg.Any<CancellationToken>()).Returns(Array.Empty<Lifecycle>());
        lifecycles.Query().Returns(_ => new[] { new Lifecycle(space, new LifecycleId("Lifecycles-7"), "Production", "production") }.AsQueryable());
        var validator = Substitute.For<IDocumentValidator<Channel>>();
        validator.ValidateAsync(channel, Arg.Any<CancellationToken>()).Returns(new ValidationResult());
        var handler = new ModifyChannelCommandHandler(channels, Substitute.For<ICreateChannelResourceFromChannel>(), validator,
            Substitute.For<ICanonicalTagNameMapper>(), Substitute.For<IReadOnlyDocumentStore<Project, string>>(), Substitute.For<ISlugProvider<Channel, string>>(),
            lifecycles, Substitute.For<IReadOnlyDocumentStore<ParentDeploymentEnvironment, string>>(),
            Substitute.For<IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>>(), Substitute.For<IProcessTemplateStepExpander>());

        await handler.Handle(new ModifyChannelCommand(space, new ProjectId("Projects-1"), new ChannelId("Channels-1"), "Release")
        {
            Slug = "release",
            LifecycleId = new LifecycleIdOrName("Production")
        }, CancellationToken.None);

        // Production was given as a name and must be stored as its id, Lifecycles-7.
        Assert.Equal("Lifecycles-7", channel.LifecycleId.Value);
    }
}
