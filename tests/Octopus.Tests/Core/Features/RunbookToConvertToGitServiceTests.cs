/*
 * Runs the runbook-to-Git conversion only as far as the draft writer and checks the captured
 * drafts: each converted runbook must get a Git id, and its process must point at that id. The
 * project is made version controlled with its variables already marked as in Git. Substitutes
 * serve one database runbook and its process, and return no snapshots and no existing processes.
 * The writer records its input and then throws OperationCanceledException, which ends the
 * conversion early, so the test expects that exception and then inspects what was captured.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Features.Runbooks;
using Octopus.Core.Features.Runbooks.Migration;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.VersionControlSystemStorage;

namespace Octopus.Tests.Core.Features;

public class RunbookToConvertToGitServiceTests
{
    [Fact]
    public async Task A_converted_draft_runbook_process_belongs_to_the_new_git_runbook()
    {
        var space = new SpaceId("Spaces-1");
        var projectId = new ProjectId("Projects-1");
        var project = new Project(space, projectId, "Web", "ProjectGroups-1", "Lifecycles-1");
        var settings = new GitPersistenceSettings("https://example.com/repo.git", new AnonymousGitRepositoryAccessCredential(), new GitBranch("main"), new GitBasePath(".octopus"));
        // This is set on the settings before ConvertToVersionControlled, so the project takes on
        // this conversion state.
        settings.ConversionState.SetVariablesAreInGitToTrue();
        project.ConvertToVersionControlled(settings);
        var runbook = new Runbook(new RunbookDatabaseId("Runbooks-1"), space, projectId, "Restart", "restart");
        runbook.ChangeRunbookProcessId("RunbookProcess-Runbooks-1");
        var process = new RunbookProcess(new RunbookProcessDatabaseId("RunbookProcess-Runbooks-1"), space) { ProjectId = projectId, RunbookId = "Runbooks-1" };

        var projects = Substitute.For<IDocumentStore<Project, string>>();
        projects.GetAsync("Projects-1", Arg.Any<CancellationToken>()).Returns(project);
        var runbooks = Substitute.For<IDocumentStore<Runbook, RunbookIdentifier>>();
        runbooks.Query().Returns(new[] { runbook }.AsQueryable());
        var snapshots = Substitute.For<IDocumentStore<RunbookSnapshot, string>>();
        // ReturnsForAnyArgs with default arguments stubs every call, whatever ids are asked for.
        snapshots.TryGetManyAsync(default!, default).ReturnsForAnyArgs(Array.Empty<RunbookSnapshot>());
        var processes = Substitute.For<IDocumentStore<RunbookProcess, RunbookProcessIdentifier>>();
        processes.TryGetManyAsync(default!, default).ReturnsForAnyArgs(Array.Empty<RunbookProcess>());
        processes.GetAsync(new RunbookProcessDatabaseId("RunbookProcess-Runbooks-1"), Arg.Any<CancellationToken>()).Returns(process);
        var cloner = Substitute.For<ICloner>();
        // A runbook "clone" is the same instance, while a process gets a real DeepClone, so the
        // draft's process is a separate copy whose RunbookId can differ from the stored one.
        cloner.Clone(Arg.Any<Runbook>()).Returns(c => c.Arg<Runbook>());
        cloner.Clone(Arg.Any<RunbookProcess>()).Returns(c => c.Arg<RunbookProcess>().DeepClone());
        // Starts empty, so if the writer is never reached, Assert.Single below fails.
        IReadOnlyList<RunbookWithProcess> written = [];
        var writer = Substitute.For<IDraftRunbookWriter>();
        // The writer stops the conversion once the drafts are handed over, before the history, trigger and variable steps.
        writer.WriteDraftRunbooks(default!, default!, default!, default).ReturnsForAnyArgs(c =>
        {
            written = c.Arg<IReadOnlyList<RunbookWithProcess>>();
            return Task.FromException(new OperationCanceledException());
        });
        var service = new RunbookToConvertToGitService(runbooks, snapshots, processes, writer, projects, Substitute.For<IDocumentStore<ProjectTrigger, string>>(),
            Substitute.For<IMediator>(), cloner, Substitute.For<IGitTransactionMetadata>(), Substitute.For<IEventStore>(),
            new Lazy<IGitMigrationServerTaskService>(Substitute.For<IGitMigrationServerTaskService>()), Substitute.For<IDocumentStore<ProjectVariables, VariableSetIdentifier>>());

        await Assert.ThrowsAsync<OperationCanceledException>(() => service.ConvertRunbooks(space, projectId, false, "Convert runbooks", new GitBranch("refs/heads/main"), CancellationToken.None));

        var draft = Assert.Single(written);
        Assert.IsType<RunbookGitId>(draft.Runbook.Id);
        // Before conversion the process held Runbooks-1; it must now hold the legacy string form
        // of the new Git id.
        Assert.Equal(draft.Runbook.Id.ToLegacyStringId(), draft.Process.RunbookId);
    }
}
