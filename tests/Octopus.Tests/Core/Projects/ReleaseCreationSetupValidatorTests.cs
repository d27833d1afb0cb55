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
        project.ChangeAutoCreateRelease(true);
        var step = new DeploymentAction { Id = "Actions-1", Name = "Deploy" };

        var failures = new ReleaseCreationSetupValidator().Validate(new DatabaseProjectReference(project), new[] { step }, Array.Empty<DeploymentAction>());

        Assert.Empty(failures);
    }
}
