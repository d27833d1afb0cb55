/*
 * Checks how retention loads its cleanup scopes. It covers runbooks stored in the database,
 * runbooks of version-controlled projects found through their snapshots, and each project's
 * lifecycle found by name within the project's own space. The stores and the git reference
 * resolver are substitutes whose Query stubs return fresh queryables on every call.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;
using Octopus.Core.Git;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.TinyTypes;

namespace Octopus.Tests.Server;

public class RetentionRunbookScopesTests
{
    static readonly SpaceId Space = new("Spaces-1");
    readonly IDocumentStore<Project, string> projects = Substitute.For<IDocumentStore<Project, string>>();
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbooks = Substitute.For<IReadOnlyDocumentStore<Runbook, RunbookIdentifier>>();
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> snapshots = Substitute.For<IReadOnlyDocumentStore<RunbookSnapshot, string>>();
    readonly IGitRefResolver gitRefResolver = Substitute.For<IGitRefResolver>();

    /// <summary>
    /// A project converted to version control with the default branch main and an anonymous
    /// credential, so loading must resolve its default branch.
    /// </summary>
    static Project GitProject(string id)
    {
        var project = new Project(Space, new ProjectId(id), "Git " + id, "ProjectGroups-1", "Lifecycles-1");
        project.ConvertToVersionControlled(new GitPersistenceSettings("https://example.com/repo.git", new AnonymousGitRepositoryAccessCredential(), new GitBranch("main"), new GitBasePath(".octopus")));
        return project;
    }

    /// <summary>
    /// Each snapshot gets a random id. Passing no git reference leaves the snapshot without one.
    /// </summary>
    static RunbookSnapshot Snapshot(string projectId, string runbookId, string? gitRef)
    {
        var snapshot = new RunbookSnapshot("RunbookSnapshots-" + Guid.NewGuid(), Space, "Snapshot", new ProjectId(projectId), new RunbookId(runbookId), "");
        if (gitRef != null)
            snapshot.ChangeGitReference(new SnapshotGitReference { GitRef = gitRef });
        return snapshot;
    }

    /// <summary>
    /// Points every store at the given arrays, resolves any git reference to refs/heads/main, then
    /// loads runbook scopes through the service. WithFullTableCache returns the same project store,
    /// so cached reads see the stubbed Query.
    /// </summary>
    Task<IEnumerable<RunbookRetentionPolicyApplicator.CleanupScope>> Load(Project[] projectList, Runbook[] runbookList, RunbookSnapshot[] snapshotList)
    {
        ((IReadOnlyDocumentStore<Project, string>)projects).WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Project, bool>?>()).Returns(projects);
        projects.Query().Returns(_ => projectList.AsQueryable());
        runbooks.Query().Returns(_ => runbookList.AsQueryable());
        snapshots.Query().Returns(_ => snapshotList.AsQueryable());
        gitRefResolver.Resolve(Arg.Any<IIdTinyType>(), Arg.Any<GitUnknownRef>(), Arg.Any<CancellationToken>()).Returns(new GitBranch("refs/heads/main"));
        return new ApplyRetentionPoliciesService(new Lazy<ISpecificSpacePartition>(() => null!), projects, runbooks, snapshots, gitRefResolver,
            Substitute.For<IOctopusQueryExecutor>(), Substitute.For<Serilog.ILogger>()).LoadRunbooks(CancellationToken.None);
    }

    [Fact]
    public async Task Retention_scopes_each_database_runbook_of_a_known_project_and_skips_snapshot_reading_without_git_projects()
    {
        // One runbook belongs to Projects-1 and one to Projects-404, which no loaded project
        // matches.
        var web = new Project(Space, new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "Lifecycles-1");
        var scopes = (await Load([web],
            [new Runbook(new RunbookDatabaseId("Runbooks-1"), Space, new ProjectId("Projects-1"), "Restart", "restart"),
             new Runbook(new RunbookDatabaseId("Runbooks-2"), Space, new ProjectId("Projects-404"), "Orphan", "orphan")],
            [])).ToArray();

        // Only the runbook of the known project gives a scope. The orphan is skipped rather than
        // failing the load.
        var scope = Assert.Single(scopes);
        Assert.Equal(new RunbookDatabaseId("Runbooks-1"), scope.RunbookId);
        Assert.Equal("Web", scope.ProjectName);
        // A database project has no default branch.
        Assert.Null(scope.DefaultBranch);
        // With no version-controlled project, the snapshot store is never queried.
        snapshots.DidNotReceive().Query();
    }

    [Fact]
    public async Task Retention_scopes_git_runbooks_once_per_reference_from_their_snapshots_resolving_the_default_branch_once_a_project()
    {
        var git = GitProject("Projects-2");
        var found = new Runbook(new RunbookGitId(new ProjectId("Projects-2"), new GitBranch("refs/heads/main"), "deploy"), Space, new ProjectId("Projects-2"), "Deploy the app", "deploy");
        // Looking up slug deploy returns a runbook, while slug broken throws an
        // InvalidOperationException.
        runbooks.GetOrNullAsync(Arg.Is<RunbookIdentifier>(id => ((RunbookGitId)id).Slug == "deploy"), Arg.Any<CancellationToken>()).Returns(found);
        runbooks.GetOrNullAsync(Arg.Is<RunbookIdentifier>(id => ((RunbookGitId)id).Slug == "broken"), Arg.Any<CancellationToken>())
            .Returns<Runbook?>(_ => throw new InvalidOperationException("unreadable OCL"));

        // Five snapshots: two identical main references to deploy, one feature reference to
        // deploy, one main reference to broken, and one with no reference at all.
        var scopes = (await Load([git], [],
            [Snapshot("Projects-2", "deploy", "refs/heads/main"), Snapshot("Projects-2", "deploy", "refs/heads/main"),
             Snapshot("Projects-2", "deploy", "refs/heads/feature"), Snapshot("Projects-2", "broken", "refs/heads/main"),
             Snapshot("Projects-2", "no-reference", null)])).ToArray();

        // Three scopes result. The duplicate main snapshots of deploy collapse into one, the
        // feature branch adds a second, broken adds the third, and the snapshot with no reference
        // adds none.
        Assert.Equal(3, scopes.Length);
        Assert.All(scopes, s => Assert.Equal("refs/heads/main", s.DefaultBranch!.Value));
        Assert.Equal(2, scopes.Count(s => s.RunbookName == "Deploy the app"));
        // Even though its runbook could not be read, broken still gets a scope named by its slug.
        // Its id is rebuilt from project, reference and slug, and it gets the default retention
        // policy.
        var fallback = Assert.Single(scopes, s => s.RunbookName == "broken");
        var fallbackId = Assert.IsType<RunbookGitId>(fallback.RunbookId);
        Assert.Equal(("Projects-2", "refs/heads/main", "broken"), (fallbackId.ProjectId.Value, fallbackId.GitRef.Value, fallbackId.Slug));
        Assert.IsType<DefaultRunbookRetentionPolicy>(fallback.RunRetentionPolicy);
        // The default branch is resolved once for the project, from its configured branch main,
        // not once per snapshot.
        await gitRefResolver.Received(1).Resolve(Arg.Any<IIdTinyType>(), Arg.Is<GitUnknownRef>(r => r.Value == "main"), Arg.Any<CancellationToken>());
    }

    [Fact]
    public async Task Retention_finds_a_project_lifecycle_stored_by_name_in_the_project_space_when_spaces_share_the_name()
    {
        var lifecycles = Substitute.For<IReadOnlyDocumentStore<LifecycleBase, string>>();
        var channels = Substitute.For<IReadOnlyDocumentStore<Channel, string>>();
        // Both lifecycles share the name Default Lifecycle but sit in different spaces. The
        // project is in Spaces-2.
        LifecycleBase other = new Lifecycle(Space, new LifecycleId("Lifecycles-1"), "Default Lifecycle", "default-lifecycle");
        LifecycleBase own = new Lifecycle(new SpaceId("Spaces-2"), new LifecycleId("Lifecycles-2"), "Default Lifecycle", "default-lifecycle");
        // The project's lifecycle reference is the lifecycle's name in lower case, so the match
        // ignores case and also checks the space.
        var web = new Project(new SpaceId("Spaces-2"), new ProjectId("Projects-1"), "Web", "ProjectGroups-1", "default lifecycle");
        ((IReadOnlyDocumentStore<Project, string>)projects).WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Project, bool>?>()).Returns(projects);
        channels.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<Channel, bool>?>()).Returns(channels);
        lifecycles.WithFullTableCache(Arg.Any<string?>(), Arg.Any<Func<LifecycleBase, bool>?>()).Returns(lifecycles);
        projects.Query().Returns(_ => new[] { web }.AsQueryable());
        // A default channel for the project in Spaces-2 is the only channel.
        channels.Query().Returns(_ => new[] { Channel.DefaultChannel(new SpaceId("Spaces-2"), new ProjectId("Projects-1"), new ChannelId("Channels-1")) }.AsQueryable());
        lifecycles.Query().Returns(_ => new[] { other, own }.AsQueryable());

        var scopes = await new RetentionPolicyLoader(projects, channels, lifecycles, Substitute.For<Serilog.ILogger>()).LoadRetentionPolicies(CancellationToken.None);

        // Exactly one scope comes back, and its lifecycle is the Spaces-2 instance, not the
        // same-named one in Spaces-1.
        Assert.Same(own, Assert.Single(scopes).Lifecycle);
    }
}
