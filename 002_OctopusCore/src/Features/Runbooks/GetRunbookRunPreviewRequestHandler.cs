/*
 * Builds a preview of a runbook run for four request kinds: with or without a required tenant, and
 * with the runbook kept in the database or in Git. Each public Handle loads the runbook, its
 * process and its project, checks that the project's runbook storage matches the route, and packs
 * them into the private GetRunbookRunPreviewRequest record. GetRunbookRunPreview then gathers the
 * tenant, the environment, the project variables and the library variable set ids, expands
 * template steps, and hands everything to PreviewResourceCreator. Database routes pass a null git
 * ref, Git routes pass the ref they resolved, and GetProjectVariables uses it to choose which Git
 * variables to read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;
using Octopus.Variables;

namespace Octopus.Core.Features.Runbooks
{
    /// <summary>
    /// The with-tenant and without-tenant Handle pairs have the same bodies for each storage kind;
    /// they differ only in their request and response types.
    /// </summary>
    public class GetRunbookRunPreviewRequestHandler : IHandleRequest<GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse>,
        IHandleRequest<GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithoutRequiredTenantInDatabaseResponse>,
        IHandleRequest<GetRunbookRunPreviewWithRequiredTenantInGitRequest, GetRunbookRunPreviewWithRequiredTenantInGitResponse>,
        IHandleRequest<GetRunbookRunPreviewWithoutRequiredTenantInGitRequest, GetRunbookRunPreviewWithoutRequiredTenantInGitResponse>
    {
        /// <summary>
        /// Used three ways: to build the tenant tag tester, inside the per-action applicability
        /// check, and by PreviewResourceCreator.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        /// <summary>
        /// Passed straight through to PreviewResourceCreator.
        /// </summary>
        readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        /// <summary>
        /// Always read through AsUserWithAllPermissions, so the caller's permissions do not filter
        /// the project variables that go into the preview.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
        /// <summary>
        /// Used only by the Git routes, to turn the requested ref into the ref that every Git
        /// lookup in the request then shares.
        /// </summary>
        readonly IGitRefResolver gitRefResolver;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GetRunbookRunPreviewRequestHandler(
            TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
            IGitRefResolver gitRefResolver,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.tagTesterFactory = tagTesterFactory;
            this.tenantDocumentStore = tenantDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.parentEnvironmentDocumentStore = parentEnvironmentDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        /// <summary>
        /// Shared path for all four routes; it reads only the process, project, environment id,
        /// tenant id, git ref and the disabled-steps flag from the packed request.
        /// </summary>
        async Task<RunbookRunPreviewResource> GetRunbookRunPreview(GetRunbookRunPreviewRequest request, CancellationToken cancellationToken)
        {
            // The tenant store is queried only when the id is non-empty, and GetOrNullAsync means
            // an unknown id also gives null, so a run with no tenant continues with a null tenant.
            var tenant = !string.IsNullOrEmpty(request.TenantId?.Value) ? await tenantDocumentStore.GetOrNullAsync(request.TenantId?.Value, cancellationToken) : null;
            // The tag tester is built even when the tenant is null; TenantMapper.Map receives that
            // null as it is.
            var tagTester = await tagTesterFactory.TenantTagTesterForAsync(cancellationToken, TenantMapper.Map(tenant));
            // Unlike the tenant, the environment uses GetAsync rather than GetOrNullAsync, so it
            // is not looked up on a null-returning path.
            var environment = await deploymentEnvironmentDocumentStore.GetAsync(request.EnvironmentId.Value, cancellationToken);
            var projectVariables = await GetProjectVariables(request.Project, request.GitRef, cancellationToken);

            // Library variable sets are read with all permissions, like project variables, so the
            // included sets are not filtered by the caller.
            var libraryVariableSetStore = libraryVariableSetDocumentStore.AsUserWithAllPermissions();
            var projectIncludedLibraryVariableSets = await libraryVariableSetStore.TryGetManyAsync(request.Project.IncludedLibraryVariableSetIds, cancellationToken);
            // The Select is deferred, so the VariableSetId projection runs only when
            // PreviewResourceCreator enumerates it.
            var projectIncludedLibraryVariableSetVariableSetIds = projectIncludedLibraryVariableSets.Select(x => x.VariableSetId);

            // Expand any template steps into inline steps so the preview shows the resolved process
            var expandedRunbookProcess = await processTemplateStepExpander.Expand(request.RunbookProcess, cancellationToken);

            // The lambda captures this request's environment and tag tester;
            // PreviewResourceCreator calls it with each action and a variable list, wrapped as a
            // ReadOnlyVariableCollection, to decide whether the action applies to this runbook
            // scenario.
            return await PreviewResourceCreator.CreatePreviewResource<RunbookRunPreviewResource>(expandedRunbookProcess,
                request.IncludeDisabledSteps,
                environment,
                projectVariables,
                tenant,
                deploymentTargetDocumentStore,
                variableSetDocumentStore,
                parentEnvironmentDocumentStore,
                (action, variables) => action.AppliesToScenarioForRunbooks(environment, tagTester, tagTesterFactory, new ReadOnlyVariableCollection(variables)),
                projectIncludedLibraryVariableSetVariableSetIds,
                tagTesterFactory,
                cancellationToken);
        }

        /// <summary>
        /// Always starts from the database variable set derived from the project id. When the
        /// project is Git-backed and its variables are already in Git, it appends the Git variable
        /// set at the given ref. For example, a database route passes null, so a Git-converted
        /// project reads its Git variables from the default branch.
        /// </summary>
        async Task<ReadOnlyVariableCollection> GetProjectVariables(Project project, GitRef? requestGitRef, CancellationToken cancellationToken)
        {
            var projectVariableSet = await projectVariablesDocumentStore.AsUserWithAllPermissions().GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);
            var variables = projectVariableSet.Variables.ToVariableCollection();

            // A null ConversionState makes the comparison false, so a Git project whose conversion
            // state is unset keeps only its database variables.
            if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings && gitPersistenceSettings.ConversionState?.VariablesAreInGit == true)
            {
                // requestGitRef is the resolved ref on Git routes, so variables come from the same
                // ref as the runbook and process.
                var gitVariableSet =  await projectVariablesDocumentStore.AsUserWithAllPermissions()
                    .GetAsync(new VariableSetGitId(project.Id.ToProjectId(), requestGitRef ?? gitPersistenceSettings.DefaultBranch), cancellationToken);
                // AddRange appends, so the result holds the database variables followed by the Git
                // variables, and neither set replaces the other.
                variables.AddRange(gitVariableSet.Variables);
            }
            return variables.AsReadOnly();
        }

        /// <summary>
        /// Database route: the runbook is fetched first because the process id and project id are
        /// both read from it.
        /// </summary>
        public async Task<GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse> Handle(GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(request.Id.Value), cancellationToken);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            // Runs after the runbook and process are loaded, so a project whose runbooks are in
            // Git is rejected only once those database reads have succeeded.
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            return new GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse(
                await GetRunbookRunPreview(new GetRunbookRunPreviewRequest(runbook,
                    runbookProcess,
                    project,
                    request.Environment,
                    request.Tenant,
                    null,
                    request.IncludeDisabledSteps),
                    cancellationToken));
        }

        /// <summary>
        /// Git route: the project is loaded and its storage checked before the git ref is resolved,
        /// so a database-backed project is rejected before any Git lookup happens.
        /// </summary>
        public async Task<GetRunbookRunPreviewWithRequiredTenantInGitResponse> Handle(GetRunbookRunPreviewWithRequiredTenantInGitRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
            
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            // The runbook and the process are keyed by the same project id, resolved ref and
            // request id, so both come from the same commit.
            var runbook = await runbookDocumentStore.GetAsync(new RunbookGitId(request.ProjectId, gitRef, request.Id.Value), cancellationToken);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessGitId(request.ProjectId, gitRef, request.Id.Value), cancellationToken);

            return new GetRunbookRunPreviewWithRequiredTenantInGitResponse(
                await GetRunbookRunPreview(new GetRunbookRunPreviewRequest(runbook,
                    runbookProcess,
                    project,
                    request.Environment,
                    request.Tenant,
                    gitRef,
                    request.IncludeDisabledSteps),
                    cancellationToken));
        }

        /// <summary>
        /// Same steps as the other database route, with the without-tenant response type.
        /// </summary>
        public async Task<GetRunbookRunPreviewWithoutRequiredTenantInDatabaseResponse> Handle(GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(request.Id.Value), cancellationToken);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            return new GetRunbookRunPreviewWithoutRequiredTenantInDatabaseResponse(
                await GetRunbookRunPreview(new GetRunbookRunPreviewRequest(runbook,
                    runbookProcess,
                    project,
                    request.Environment,
                    request.Tenant,
                    null,
                    request.IncludeDisabledSteps),
                    cancellationToken));
        }

        /// <summary>
        /// Same steps as the other Git route, with the without-tenant response type.
        /// </summary>
        public async Task<GetRunbookRunPreviewWithoutRequiredTenantInGitResponse> Handle(GetRunbookRunPreviewWithoutRequiredTenantInGitRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();
            
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            var runbook = await runbookDocumentStore.GetAsync(new RunbookGitId(request.ProjectId, gitRef, request.Id.Value), cancellationToken);
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessGitId(request.ProjectId, gitRef, request.Id.Value), cancellationToken);

            return new GetRunbookRunPreviewWithoutRequiredTenantInGitResponse(
                await GetRunbookRunPreview(new GetRunbookRunPreviewRequest(runbook,
                    runbookProcess,
                    project,
                    request.Environment,
                    request.Tenant,
                    gitRef,
                    request.IncludeDisabledSteps),
                    cancellationToken));
        }

        /// <summary>
        /// Internal carrier between the Handle methods and GetRunbookRunPreview. GitRef is null for
        /// database routes, and every caller passes IncludeDisabledSteps explicitly, so the default
        /// value is not used.
        /// </summary>
        private record GetRunbookRunPreviewRequest(
            Runbook Runbook,
            RunbookProcess RunbookProcess,
            Project Project,
            DeploymentEnvironmentId EnvironmentId,
            TenantId? TenantId,
            GitRef? GitRef,
            bool IncludeDisabledSteps = false);
    }
}
