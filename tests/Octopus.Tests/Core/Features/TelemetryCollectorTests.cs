/*
 * Tests two telemetry collectors against substitute stores that serve fixed in-memory data. The
 * shared credentials collector should count only Git projects whose credential is a reference to a
 * stored Git credential. The custom user roles collector should count only roles that are not
 * built in. GitProject builds a project that is already converted to version control with the
 * credential passed in.
 */
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;
using Octopus.Core.Features.Telemetry.Collectors.SystemCollectors;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Tests.Core.Features;

public class TelemetryCollectorTests
{
    static readonly SpaceId Space = new("Spaces-1");

    static Project GitProject(string id, GitRepositoryAccessCredential credential)
    {
        var project = new Project(Space, new ProjectId(id), id, "ProjectGroups-1", "Lifecycles-1");
        project.ConvertToVersionControlled(new GitPersistenceSettings("https://example.com/repo.git", credential, new GitBranch("main"), new GitBasePath(".octopus")));
        return project;
    }

    [Fact]
    public async Task Only_projects_on_a_shared_git_credential_or_connection_count_as_using_shared_credentials()
    {
        var store = Substitute.For<IDocumentStore<Project, string>>();
        store.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string?>()).Returns(store);
        // Query is stubbed with a factory, so each call builds fresh projects; of the four, the
        // username/password and anonymous ones are left out, leaving the two references.
        store.Query().Returns(_ => new[]
        {
            GitProject("Projects-1", new UsernamePasswordGitRepositoryAccessCredential("user", "pass".ToSensitiveString())),
            GitProject("Projects-2", new ReferenceGitRepositoryAccessCredential(new GitCredentialId("GitCredentials-1"))),
            GitProject("Projects-3", new ReferenceGitRepositoryAccessCredential(new GitCredentialId("GitCredentials-2"))),
            GitProject("Projects-4", new AnonymousGitRepositoryAccessCredential())
        }.AsQueryable());

        var (_, count) = await new GitProjectsUsingSharedCredentialsCountCollector(store).CollectForSpace(Space, CancellationToken.None);

        Assert.Equal(2, count);
    }

    [Fact]
    public async Task Custom_user_roles_leave_out_the_built_in_roles()
    {
        var store = Substitute.For<IReadOnlyDocumentStore<UserRole, string>>();
        store.WithQueryContext(Arg.Any<IOctopusQueryContext>(), Arg.Any<string?>()).Returns(store);
        // The first two roles use built-in ids; only Release approver, under UserRoles-1, is
        // expected to count.
        store.Query().Returns(new[]
        {
            new UserRole(new UserRoleId(UserRole.SystemAdministratorRole), "System administrator", canBeDeleted: false),
            new UserRole(new UserRoleId("userroles-runbookconsumer"), "Runbook consumer", canBeDeleted: false),
            new UserRole(new UserRoleId("UserRoles-1"), "Release approver")
        }.AsQueryable());

        var (_, count) = await new CustomUserRolesCountCollector(store).Collect(CancellationToken.None);

        // The count is nullable; the cast to int needs a value, and a null would throw here.
        Assert.Equal(1, (int)count!);
    }
}
