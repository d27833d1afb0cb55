/*
 * Runs a runbook stored in Git at a requested ref. It loads the project and passes it to a guard
 * before touching Git, then resolves the command's ref for that project. It combines the project,
 * the resolved ref and the command's runbook value into one Git runbook id, which the service uses
 * to find both runbook and process. Runs created by the service are mapped to resources in the
 * same order for the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks
{
    public class RunGitRunbookCommandHandler : IHandleCommand<RunGitRunbookCommand, RunGitRunbookResponse>
    {
        IGitRefResolver gitRefResolver;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IRunGitRunbookService runGitRunbookService;

        public RunGitRunbookCommandHandler(IReadOnlyDocumentStore<Project, string> projectStore, IGitRefResolver gitRefResolver, IRunGitRunbookService runGitRunbookService)
        {
            this.gitRefResolver = gitRefResolver;
            this.projectStore = projectStore;
            this.runGitRunbookService = runGitRunbookService;
        }
        public async Task<RunGitRunbookResponse> Handle(RunGitRunbookCommand command, CancellationToken cancellationToken)
        {
            // The project is loaded first so the guard can reject it before any Git ref resolution
            // is attempted.
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            ProjectPathExtensionMethods.ThrowVersionControlledRouteErrorIfRunbooksInDatabase(project);

            var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
            // The command's runbook value becomes the slug of the id, which the service reuses to
            // locate the matching runbook process.
            var runbookId = new RunbookGitId(project.Id.ToProjectId(), gitRef, command.RunbookId.Value);

            var runs = await runGitRunbookService.RunGitRunbooks(runbookId, project, command.Runs, command.Notes, command.SelectedPackages, command.SelectedGitResources, cancellationToken);

            return new RunGitRunbookResponse(runs.Select(r =>
            {
                return r.ToRunbookRunResource();
            }).ToArray());
        }
    }
}
