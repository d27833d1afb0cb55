/*
 * Builds run previews of one runbook for a list of environment and tenant pairs, for runbooks
 * stored either in the database or in Git. Each Handle method loads the project, checks that the
 * route matches where its runbooks are kept, finds the runbook and its process, and then calls
 * GetRunbookPreviews. That shared method loads the project variables, library variable set ids,
 * environments and tenants in batched reads. It expands the process templates once and then builds
 * one preview per requested pair. On the Git route one resolved ref is used for the runbook, its
 * process and the Git-held variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;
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
    /// Serves two mediator requests that differ only in how the runbook and its process are
    /// located; everything after that lookup is shared.
    /// </summary>
    public class GetRunbookRunPreviewsRequestHandler : IHandleRequest<GetRunbookRunPreviewsInDatabaseRequest, GetRunbookRunPreviewsInDatabaseResponse>,
        IHandleRequest<GetRunbookRunPreviewsInGitRequest, GetRunbookRunPreviewsInGitResponse>
    {
        /// <summary>
        /// Used both to build each tenant's tag tester in the step applicability check and, as
        /// passed through, by the preview creator.
        /// </summary>
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public GetRunbookRunPreviewsRequestHandler(TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Machines.DeploymentTargets.DeploymentTarget, string> deploymentTargetDocumentStore,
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
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        /// <summary>
        /// Database route: the runbook is found by its database id and must belong to the requested
        /// project.
        /// </summary>
        public async Task<GetRunbookRunPreviewsInDatabaseResponse> Handle(GetRunbookRunPreviewsInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // Runs before any runbook lookup, so a project whose runbooks are in Git fails with
            // the route error instead of a missing-runbook error.
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // Filtering on ProjectId means a real runbook id from another project gives null and
            // ends in the DomainException below.
            var runbook = await runbookDocumentStore.Query()
                              .Where(r => r.Id == new RunbookDatabaseId(request.RunbookId.Value))
                              .FirstOrDefaultAsync(r => r.ProjectId == request.ProjectId, cancellationToken);

            if (runbook == null)
            {
                throw new DomainException($"No runbook {request.RunbookId} exists in project {request.ProjectId}.");
            }

            // The process is found through the id stored on the runbook, unlike the Git route,
            // which derives it from the request.
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);

            // A null ref makes GetProjectVariables use the project's default branch if its
            // variables are kept in Git.
            return new GetRunbookRunPreviewsInDatabaseResponse(await GetRunbookPreviews(runbookProcess, project, request, null, cancellationToken));
        }

        /// <summary>
        /// Git route: the requested ref is resolved first, and everything is then read at that ref.
        /// </summary>
        public async Task<GetRunbookRunPreviewsInGitResponse> Handle(GetRunbookRunPreviewsInGitRequest request, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

            // Resolved once so that the runbook, its process and the Git variables are all read at
            // the same ref.
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            var runbook = await runbookDocumentStore.GetOrNullAsync(new RunbookGitId(request.ProjectId, gitRef, request.RunbookId.Value), cancellationToken);

            // The id already includes the project, but the stored ProjectId is checked again
            // before the runbook is trusted as belonging to it.
            if (runbook == null || runbook.ProjectId != request.ProjectId)
            {
                throw new DomainException($"No runbook {request.RunbookId} exists in project {request.ProjectId}.");
            }

            // Keyed by the requested runbook id at the resolved ref, not by a process id held on
            // the runbook.
            var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessGitId(request.ProjectId, gitRef, request.RunbookId.Value), cancellationToken);

            return new GetRunbookRunPreviewsInGitResponse(await GetRunbookPreviews(runbookProcess, project, request, gitRef, cancellationToken));
        }

        /// <summary>
        /// The ref is null on the database route and the resolved ref on the Git route; it only
        /// affects which Git variable set is read.
        /// </summary>
        async Task<RunbookRunPreviewResource[]> GetRunbookPreviews(RunbookProcess runbookProcess, Project project, IGetRunbookRunPreviewsInRequest request, GitRef variablesGitRef, CancellationToken cancellationToken)
        {
            var projectVariables = await GetProjectVariables(project, variablesGitRef, cancellationToken);

            // Read with all permissions so that library sets the caller cannot view still add
            // their variable set ids to every preview.
            var projectIncludedLibraryVariableSetVariableSetIds = (await libraryVariableSetDocumentStore
                                                                          .AsUserWithAllPermissions()
                                                                          .TryGetManyAsync(project.IncludedLibraryVariableSetIds, cancellationToken)).Select(x => x.VariableSetId).ToList();

            // Distinct ids give one batched read. Later indexing with environments[environmentId]
            // throws KeyNotFoundException for any requested environment this read did not return.
            var environments = (await deploymentEnvironmentDocumentStore.TryGetManyAsync(request.DeploymentPreviews
                                                                                                 .Select(p => p.EnvironmentId.Value)
                                                                                                 .Distinct()
                                                                                                 .AsReadOnly(),
                cancellationToken)).ToDictionary(e => e.Id.ToDeploymentEnvironmentId());

            // Null and empty tenant ids are dropped, so untenanted previews do not add to the
            // tenant query.
            var tenantIds = request.DeploymentPreviews
                                   .Select(p => p.TenantId?.Value)
                                   .Where(tid => !string.IsNullOrEmpty(tid))
                                   .Distinct()
                                   .ToList();

            // One query for all tenants. No tracking is needed because the tenants are only read.
            var tenants = (await tenantDocumentStore.Query()
                                    .AsNoTracking()
                                    .Where(t => tenantIds.Contains(t.Id))
                                    .ToListAsync(cancellationToken)).ToDictionary(t => t.Id.ToTenantId());

            // Expanded once here and shared by every preview instead of once per pair.
            var expandedRunbookProcess = await processTemplateStepExpander.Expand(runbookProcess, cancellationToken);

            var results = new List<RunbookRunPreviewResource>();
            // Grouping keeps the order in which each environment first appears. For example,
            // (E1,T1), (E2,none), (E1,T2) gives results T1, T2 under E1, then none under E2.
            // Repeated pairs are not merged, so each one yields its own preview.
            foreach (var group in request.DeploymentPreviews.GroupBy(p => p.EnvironmentId, p => p.TenantId))
            {
                var environmentId = group.Key;
                foreach (var tenantId in group)
                {
                    // A tenant id that was requested but not found by the query above has no
                    // dictionary entry, so it is previewed without a tenant, like an empty id.
                    var tenant = !string.IsNullOrEmpty(tenantId?.Value) ? tenants.GetValueOrDefault(tenantId) : null;
                    // Every preview gets the same expanded process, variables and library set ids;
                    // only the environment and tenant change between iterations.
                    var r = await PreviewResourceCreator.CreatePreviewResource<RunbookRunPreviewResource>(expandedRunbookProcess,
                        request.IncludeDisabledSteps,
                        environments[environmentId],
                        projectVariables,
                        tenant,
                        deploymentTargetDocumentStore,
                        variableSetDocumentStore,
                        parentEnvironmentDocumentStore,
                        (action, variables) => action.AppliesToScenarioForRunbooks(environments[environmentId], tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant)), tagTesterFactory,
                            new ReadOnlyVariableCollection(variables)),
                        projectIncludedLibraryVariableSetVariableSetIds,
                        tagTesterFactory,
                        cancellationToken);
                    results.Add(r);
                }
            }

            // One entry per requested pair, in the grouped order described above.
            return results.ToArray();
        }

        /// <summary>
        /// The result always holds the database variables, plus the Git variables for projects
        /// whose variables are in Git.
        /// </summary>
        async Task<ReadOnlyVariableCollection> GetProjectVariables(Project project, GitRef? requestGitRef, CancellationToken cancellationToken)
        {
            // The project's database variable set is always loaded, through an id derived from the
            // project id, and read with all permissions.
            var projectVariableSet = await projectVariablesDocumentStore.AsUserWithAllPermissions()
                                                                        .GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);
            var variables = projectVariableSet.Variables.ToVariableCollection();

            // Git variables are added only when the project uses Git persistence and its
            // conversion state says variables are in Git. A null conversion state fails the
            // property pattern.
            if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings && gitPersistenceSettings.ConversionState is { VariablesAreInGit: true })
            {
                var gitVariableSet = await projectVariablesDocumentStore.AsUserWithAllPermissions()
                                                                        .GetAsync(new VariableSetGitId(project.Id.ToProjectId(), requestGitRef ?? gitPersistenceSettings.DefaultBranch), cancellationToken);
                // Appended after the database variables. The shown code does not remove duplicate
                // names.
                variables.AddRange(gitVariableSet.Variables);
            }

            return variables.AsReadOnly();
        }
    }
}
