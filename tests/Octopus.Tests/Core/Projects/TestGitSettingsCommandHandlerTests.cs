/*
 * Checks that the Git settings test command handler refuses to connect a project to a shared Git
 * credential when the caller's permission to view credentials comes back empty. The project store
 * is a substitute that returns one project by id. Its caching and query-context wrappers return
 * the same substitute, so the handler sees the same stub whatever chain of wrappers it builds. The
 * handler's response messages are then searched for the refusal text.
 */
using Octopus.Core.Features.Projects;
using Octopus.Core.Git;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Tests.Core.Projects;

public class TestGitSettingsCommandHandlerTests
{
    [Fact]
    public async Task Converting_a_project_to_a_shared_credential_the_user_may_not_view_is_refused()
    {
        var projects = Substitute.For<IReadOnlyDocumentStore<Project, string>>();
        projects.GetAsync("Projects-1", Arg.Any<CancellationToken>()).Returns(new Project(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1"));
        // Each wrapper returns the store itself, so chained calls such as WithFullTableCache
        // followed by WithQueryContext still reach the configured GetAsync.
        projects.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Project, bool>?>()).Returns(projects);
        projects.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string?>()).Returns(projects);
        projects.Query().Returns(Array.Empty<Project>().AsQueryable());
        var credentials = Substitute.For<IDocumentStore<SpaceGitCredential, string>>();
        // NSubstitute builds the executor and the access checker on this chain as recursive
        // substitutes, so only the last call needs a return value; the empty result is what this
        // test treats as having no view permission.
        credentials.GetQueryExecutor().GetAccessChecker<SpaceGitCredential>().CanViewDocumentType().Returns([]);
        var handler = new TestGitSettingsCommandHandler(projects, credentials, new Lazy<ISpecificSpacePartition>(Substitute.For<ISpecificSpacePartition>()), Substitute.For<IGitConnectionTester>());

        var response = await handler.Handle(new TestGitSettingsCommand(new SpaceId("Spaces-1"), new ProjectId("Projects-1"), "https://example.com/repo.git",
            new ReferenceGitCredentialUsageResource { Id = "GitCredentials-1" }, new GitBranch("main"), new GitBasePath(".octopus")), CancellationToken.None);

        Assert.Contains(response.Messages, m => m.Message == "Access to view Git credentials is required to connect the project to a Git credential.");
    }
}
