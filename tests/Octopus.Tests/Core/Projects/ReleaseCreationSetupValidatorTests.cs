/*
 * Exercises the validator that checks a project's automatic release creation setup against its
 * deployment steps. Validate takes the project, the steps before the change and the steps after
 * it, and returns a list of failures. Each test builds a project, sets its auto-create flag or
 * release creation package, and passes a step list for each side of the change.
 */
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Projects.Updaters.UpdatedActionsValidators;
using Octopus.Core.Model.Projects;

namespace Octopus.Tests.Core.Projects;

public class ReleaseCreationSetupValidatorTests
{
    [Fact]
    public void Auto_create_release_without_a_creation_package_has_nothing_to_check()
    {
        var project = new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        // Auto-create is on, but no release creation package is set, so there is no package to
        // look for among the steps.
        project.ChangeAutoCreateRelease(true);
        var step = new DeploymentAction { Id = "Actions-1", Name = "Deploy" };

        var failures = new ReleaseCreationSetupValidator().Validate(new DatabaseProjectReference(project), new[] { step }, Array.Empty<DeploymentAction>());

        Assert.Empty(failures);
    }

    [Fact]
    public void Auto_create_release_turned_off_does_not_block_deleting_the_step_of_a_left_over_creation_package()
    {
        var project = new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        // The creation package still points at Actions-1, but auto-create is never switched on, so
        // removing that step is expected to pass.
        project.ChangeReleaseCreationStrategy(new ReleaseCreationStrategy { ReleaseCreationPackage = new DeploymentActionPackage("Actions-1", null) });
        var step = new DeploymentAction { Id = "Actions-1", Name = "Deploy" };

        // An empty list of updated steps means the only step was deleted.
        var failures = new ReleaseCreationSetupValidator().Validate(new DatabaseProjectReference(project), new[] { step }, Array.Empty<DeploymentAction>());

        Assert.Empty(failures);
    }

    [Fact]
    public void A_step_replaced_under_the_creation_package_name_without_its_package_is_refused()
    {
        var project = new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        project.ChangeAutoCreateRelease(true);
        // Here the creation package refers to the step by its name, Deploy, with no package
        // reference name.
        project.ChangeReleaseCreationStrategy(new ReleaseCreationStrategy { ReleaseCreationPackage = new DeploymentActionPackage("Deploy", null) });
        var original = new DeploymentAction { Id = "Actions-1", Name = "Deploy" };
        original.Packages.Add(new PackageReference("Acme.Web", new FeedIdOrName("Feeds-1"), "ExecutionTarget"));
        // The replacement keeps the name Deploy under a new id but carries no package, so
        // Acme.Web, the package the creation setup relied on, is gone.
        var replacement = new DeploymentAction { Id = "Actions-2", Name = "Deploy" };

        var failures = new ReleaseCreationSetupValidator().Validate(new DatabaseProjectReference(project), new[] { original }, new[] { replacement });

        // Exactly one failure is expected, and its message names the lost package.
        Assert.Contains("Acme.Web", Assert.Single(failures).ErrorMessage);
    }
}
