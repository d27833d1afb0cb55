/*
 * Builds a runbook snapshot template starting from a runbook process id on the database route.
 * When a project id is given, the project is checked first. The process is loaded next, and its
 * OwnerId then locates the runbook. The process's template steps are expanded, and
 * RunbookSnapshotTemplateResourceCreator produces the response from the runbook and the expanded
 * process.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Runbooks
{
    public class GetRunbookProcessSnapshotTemplateRequestHandler : IHandleRequest<GetRunbookProcessSnapshotTemplateRequest, GetRunbookProcessSnapshotTemplateResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        readonly RunbookSnapshotTemplateResourceCreator runbookSnapshotTemplateResourceCreator;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GetRunbookProcessSnapshotTemplateRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            RunbookSnapshotTemplateResourceCreator runbookSnapshotTemplateResourceCreator,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.projectStore = projectStore;
            this.runbookStore = runbookStore;
            this.runbookProcessStore = runbookProcessStore;
            this.runbookSnapshotTemplateResourceCreator = runbookSnapshotTemplateResourceCreator;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task<GetRunbookProcessSnapshotTemplateResponse> Handle(GetRunbookProcessSnapshotTemplateRequest request, CancellationToken cancellationToken)
        {
            if (request.ProjectId != null)
            {
                // Only validate for Git route, always allow Database route
                var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
                project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
            }

            // The process is always read through a database id; no Git id is built on this route.
            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(request.Id.Value), cancellationToken);
            // The runbook is located through the process's OwnerId, so the process must be loaded
            // first.
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookProcess.OwnerId), cancellationToken);
            // Expansion runs here with no validator call, and any exception from the expander
            // reaches the caller unchanged.
            runbookProcess = await processTemplateStepExpander.Expand(runbookProcess, cancellationToken);
            // The creator receives the expanded process in place of the stored one, so the
            // template reflects the steps that result from expanding process templates.
            var response = new GetRunbookProcessSnapshotTemplateResponse(await runbookSnapshotTemplateResourceCreator.Create(runbook, runbookProcess, cancellationToken));
            return response;
        }
    }
}
