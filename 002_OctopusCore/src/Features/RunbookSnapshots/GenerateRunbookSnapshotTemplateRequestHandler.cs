/*
 * Builds a runbook snapshot template for a single runbook, with one request handler for runbooks
 * stored in the database and one for runbooks stored in Git. Each handler first checks that the
 * project's runbook storage matches the route. It then loads the runbook and its process, and
 * passes the process through ValidateAndExpandProcessTemplate. Finally,
 * RunbookSnapshotTemplateResourceCreator turns the runbook and the expanded process into the
 * response.
 */
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.RunbookSnapshots;

public class GenerateRunbookSnapshotTemplateRequestHandler : IHandleRequest<GenerateRunbookSnapshotTemplateInDatabaseRequest, GenerateRunbookSnapshotTemplateInDatabaseResponse>,
    IHandleRequest<GenerateRunbookSnapshotTemplateInGitRequest, GenerateRunbookSnapshotTemplateInGitResponse>
{
    readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IGitRefResolver gitRefResolver;
    readonly RunbookSnapshotTemplateResourceCreator runbookSnapshotTemplateResourceCreator;
    readonly IProcessTemplateStepExpander processTemplateStepExpander;
    readonly ProcessTemplateStepValidator processTemplateStepValidator;

    public GenerateRunbookSnapshotTemplateRequestHandler(
        IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IGitRefResolver gitRefResolver,
        RunbookSnapshotTemplateResourceCreator runbookSnapshotTemplateResourceCreator,
        IProcessTemplateStepExpander processTemplateStepExpander,
        ProcessTemplateStepValidator processTemplateStepValidator)
    {
        this.runbookStore = runbookStore;
        this.runbookProcessStore = runbookProcessStore;
        this.projectDocumentStore = projectDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.runbookSnapshotTemplateResourceCreator = runbookSnapshotTemplateResourceCreator;
        this.processTemplateStepExpander = processTemplateStepExpander;
        this.processTemplateStepValidator = processTemplateStepValidator;
    }

    public async Task<GenerateRunbookSnapshotTemplateInDatabaseResponse> Handle(GenerateRunbookSnapshotTemplateInDatabaseRequest request, CancellationToken cancellationToken)
    {
        if (request.ProjectId != null)
        {
            // Only validate for Git route, always allow Database route
            var project = await projectDocumentStore.GetAsync((request.ProjectId.Value), cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
        }

        // The runbook has to be loaded first, because the process is found through the runbook's
        // own RunbookProcessId rather than through the request.
        var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(request.RunbookId.Value), cancellationToken);
        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
        // The expanded process replaces the stored one, so the template is built from the steps
        // after process templates have been expanded.
        runbookProcess = await ValidateAndExpandProcessTemplate(runbookProcess, cancellationToken);
        var response = new GenerateRunbookSnapshotTemplateInDatabaseResponse(await runbookSnapshotTemplateResourceCreator.Create(runbook, runbookProcess, cancellationToken));
        return response;
    }

    public async Task<GenerateRunbookSnapshotTemplateInGitResponse> Handle(GenerateRunbookSnapshotTemplateInGitRequest request, CancellationToken cancellationToken)
    {
        // On this route ProjectId is read through .Value with no null branch, so a project id is
        // required. The check throws when the project keeps its runbooks in the database.
        var project = await projectDocumentStore.GetAsync((request.ProjectId.Value), cancellationToken);
        project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
        // The ref is resolved once, and that result is used for both lookups below, so the runbook
        // and its process are read at the same resolved ref.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        var runbook = await runbookStore.GetAsync(new RunbookGitId(request.ProjectId, gitRef, request.RunbookId.Value), cancellationToken);
        // In Git the process is keyed by project, resolved ref and the runbook id from the
        // request, not by a process id taken from the loaded runbook.
        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessGitId(request.ProjectId, gitRef, request.RunbookId.Value), cancellationToken);
        runbookProcess = await ValidateAndExpandProcessTemplate(runbookProcess, cancellationToken);
        var response = new GenerateRunbookSnapshotTemplateInGitResponse(await runbookSnapshotTemplateResourceCreator.Create(runbook, runbookProcess, cancellationToken));
        return response;
    }

    /// <summary>
    /// Shared by both routes: validation happens before expansion, so an invalid process never
    /// reaches the expander.
    /// </summary>
    private async Task<RunbookProcess> ValidateAndExpandProcessTemplate(RunbookProcess runbookProcess, CancellationToken cancellationToken)
    {
        ValidationResult validationResults = await processTemplateStepValidator.Validate(runbookProcess, cancellationToken);
        if (!validationResults.IsValid)
        {
            // The whole ValidationResult is carried in the exception, so every failure found is
            // reported together rather than only the first one.
            throw new DomainValidationException(validationResults);
        }

        try
        {
            var expandedProcess = await processTemplateStepExpander.Expand(runbookProcess, cancellationToken);
            return expandedProcess;
        }
        catch (ProcessTemplateUnsharedException e)
        {
            // Only the unshared-template case is rewrapped. The original message gets a note that
            // existing snapshots still run, and the original exception is kept as the inner
            // exception. Any other exception from the expander passes through unchanged.
            throw new DomainException($"{e.Message} Existing snapshots can still be run, but future snapshots can’t be run unless the template is removed from the process.", e);
        }
    }
}
