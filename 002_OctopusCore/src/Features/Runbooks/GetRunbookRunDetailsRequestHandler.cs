/*
 * Builds the package and Git-resource details for one runbook run. Handle loads the requested
 * project and run, and rejects the run if its project ID differs from the requested project. It
 * then loads the run's runbook process and any variables stored for the run. Those variables and
 * every feed go to TemplatePackageCreator for package actions, and the variables go to
 * TemplateGitResourceCreator for Git resources. Both results form the response.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;

namespace Octopus.Core.Features.Runbooks
{
    class GetRunbookRunDetailsRequestHandler : IHandleRequest<GetRunbookRunDetailsRequest, GetRunbookRunDetailsResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRunVariables, VariableSetIdentifier> runbookRunVariablesDocumentStore;
        readonly IReadOnlyDocumentStore<Feed, string> feedStore;
        readonly TemplatePackageCreator templatePackageCreator;
        readonly TemplateGitResourceCreator templateGitResourceCreator;

        public GetRunbookRunDetailsRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookRunVariables, VariableSetIdentifier> runbookRunVariablesDocumentStore,
            IReadOnlyDocumentStore<Feed, string> feedStore,
            TemplatePackageCreator templatePackageCreator,
            TemplateGitResourceCreator templateGitResourceCreator)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.runbookRunVariablesDocumentStore = runbookRunVariablesDocumentStore;
            this.feedStore = feedStore;
            this.templatePackageCreator = templatePackageCreator;
            this.templateGitResourceCreator = templateGitResourceCreator;
        }

        public async Task<GetRunbookRunDetailsResponse> Handle(GetRunbookRunDetailsRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            var run = await runbookRunDocumentStore.GetAsync(request.Id.Value, cancellationToken);

            // The project and the run are fetched separately by IDs from the request, so this
            // check is what ties them together. The project ID is converted with ToProjectId so
            // both sides of Equals have the same type. A run from another project raises a
            // DomainException before any further data is read.
            if (!run.ProjectId.Equals(project.Id.ToProjectId()))
                throw new DomainException($"Runbook Run with ID {request.Id} does not belong to project with ID {request.ProjectId}");

            // The process is keyed by the run's FrozenRunbookProcessId rather than anything on the
            // project, so the details follow the process recorded on the run.
            var process = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(run.FrozenRunbookProcessId), cancellationToken);

            // This starts empty, so a run with a null ManifestVariableSetId still hands both
            // creators a usable collection with no variables in it.
            var variables = new VariableCollection();
            if (run.ManifestVariableSetId != null)
            {
                var runVariables = await runbookRunVariablesDocumentStore.GetAsync(new VariableSetDatabaseId(run.ManifestVariableSetId), cancellationToken);
                variables = runVariables.Variables.ToVariableCollection();
            }

            // Every feed is read with all permissions and the full-table cache, regardless of the
            // requesting user. The whole list is handed to the package creator.
            var feeds = await feedStore.AsUserWithAllPermissions().WithFullTableCache().Query().ToListAsync(cancellationToken);

            // Only the process's enabled package actions are passed. The project lookup goes in as
            // a delegate that reads through this handler's project store, and the creator decides
            // when to call it.
            var releaseTemplatePackages = await templatePackageCreator
                .CreateTemplatePackagesForRunbookRun(process.GetEnabledPackageActions(),
                    variables,
                    feeds,
                    async (id, ct) => await projectDocumentStore.GetAsync(id, ct),
                    project,
                    run,
                    cancellationToken);

            // Git resources are built from all resolved enabled actions, not just package actions.
            // This call is synchronous, unlike the package step above.
            var releaseTemplateGitResources = templateGitResourceCreator.CreateTemplateGitResourcesForRunbookSnapshot(
                process.GetAllResolvedEnabledActions(), variables, project);

            return new GetRunbookRunDetailsResponse(releaseTemplatePackages, releaseTemplateGitResources);
        }
    }
}
