/*
 * Checks that allowing channel rules to be ignored does not swallow an exception from the git
 * reference channel rule check. The project permits ignoring the rules, and the check's substitute
 * returns a faulted task for any arguments. Validate is expected to pass that failure on.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Model.Projects;

namespace Octopus.Tests.Core.Releases;

public class ValidateChannelRulesTests
{
    [Fact]
    public async Task Ignoring_channel_rules_still_fails_when_the_git_reference_check_itself_fails()
    {
        var project = new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        project.ChangeAllowIgnoreChannelRules(true);
        var gitReferenceRules = Substitute.For<IGitReferenceMustPassChannelRules>();
        // ReturnsForAnyArgs means the default arguments only name the call; every call gets the
        // faulted task.
        gitReferenceRules.Check(default!, default!, default!, default).ReturnsForAnyArgs(Task.FromException(new InvalidOperationException("The repository could not be reached")));
        var validate = new ValidateChannelRules(Substitute.For<ISelectedPackagesPassChannelRules>(), gitReferenceRules,
            Substitute.For<ISelectedGitResourcesMustPassChannelRules>(), Substitute.For<Serilog.ILogger>());

        // ThrowsAsync demands exactly InvalidOperationException, so the failure must surface
        // unwrapped.
        await Assert.ThrowsAsync<InvalidOperationException>(() => validate.Validate(true, project, null!, null!, null!, CancellationToken.None));
    }
}
