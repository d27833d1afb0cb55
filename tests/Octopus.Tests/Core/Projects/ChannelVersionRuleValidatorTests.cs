/*
 * Checks channel version rules when a project's deployment actions are updated. The project's
 * channel has a rule naming the Deploy step, and the validator receives the old and new actions.
 * Replacing the original Deploy action with one that has a new id and no packages gives one error
 * about the dropped package. Adding a Deploy action where none existed gives no errors.
 */
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core.Projects;

public class ChannelVersionRuleValidatorTests
{
    [Fact]
    public void A_rule_naming_a_replaced_step_reports_the_removed_package_and_one_naming_a_new_step_reports_nothing()
    {
        var project = new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        var channel = new Channel(new SpaceId("Spaces-1"), new ChannelId("Channels-1"), "default", "Default") { ProjectId = new ProjectId("Projects-1") };
        channel.ChangeRules(new[] { new ChannelVersionRule("Rules-1") { DeploymentActionPackages = { new DeploymentActionPackage("Deploy", null) } } });
        var channels = Substitute.For<IReadOnlyDocumentStore<Channel, string>>();
        // Query builds a fresh queryable on each call, so the validator can query the channels
        // more than once.
        channels.Query().Returns(_ => new[] { channel }.AsQueryable());
        var validator = new ChannelVersionRuleValidator(channels);
        var original = new DeploymentAction { Id = "Actions-1", Name = "Deploy" };
        original.Packages.Add(new PackageReference("Acme.Web", new FeedIdOrName("Feeds-1"), "ExecutionTarget"));
        var replacement = new DeploymentAction { Id = "Actions-2", Name = "Deploy" };

        var replaced = validator.Validate(new DatabaseProjectReference(project), new[] { original }, new[] { replacement });
        var added = validator.Validate(new DatabaseProjectReference(project), Array.Empty<DeploymentAction>(), new[] { replacement });

        // The single error names the package that the replacement action no longer has.
        Assert.Contains("'Acme.Web' could not be deleted", Assert.Single(replaced).ErrorMessage);
        Assert.Empty(added);
    }
}
