/*
 * Gathers what is needed to preview variable values for a project. It loads the project, its group
 * and space, the optional environment, channel, tenant and machine, the current user, project and
 * library variables, tenant variables, the runbook or deployment process, and one of its actions.
 * A project reference decides whether runbooks, processes and variables are read from a Git ref or
 * from the database. Candidate variables come from the deployment manifest factory when no runbook
 * id is given, otherwise from the runbook run manifest factory. The result is returned as a
 * VariableEvaluationContext, together with a scope scenario built from the loaded entities.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using Octopus.Variables;

namespace CalvaDor.Web.Handlers.Variables;

public class VariableEvaluationService(
    IOctopusPrincipalInternal octopusPrincipal,
    IOctopusQueryExecutor queryExecutor,
    IDeploymentManifestFactory deploymentManifestFactory,
    IRunbookRunManifestFactory runbookRunManifestFactory,
    Octopus.Core.Features.Tags.ICanonicalTagNameMapper canonicalTagNameMapper,
    IControlTypeRegistry controlTypeRegistry,
    TagTesterFactory tagTesterFactory,
    IVariableService variableService,
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
    IReadOnlyDocumentStore<TenantVariable, string> tenantVariableDocumentStore,
    IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
    IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
    IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
    IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
    IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
    IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
    IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
    IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
    IReadOnlyDocumentStore<User, UserId> userDocumentStore,
    ITenantMissingVariableFinder missingVariableFinder,
    Lazy<ISpecificSpacePartition> specificSpacePartition,
    CommonVariableScopedDeploymentsFeatureToggle commonVariableScopedDeploymentsFeatureToggle)
{
    // Exposed so callers can select variables by scope with the same tag tester that this
    // service's context was built for.
    public TagTesterFactory TagTesterFactory => tagTesterFactory;

    // Each optional id that is null or empty skips its lookup and leaves that entity null, so that
    // dimension is also left out of the scope scenario. A given id that matches nothing through
    // FirstOrDefaultAsync or GetOrNull also yields null.
    public async Task<VariableEvaluationContext> BuildVariableEvaluationContext(
        string projectId,
        GitUnknownRef? gitRef,
        string? runbookId,
        string? environmentId,
        string? channelId,
        string? tenantId,
        string? machineId,
        string? actionId,
        string? role,
        CancellationToken cancellationToken)
    {
        // The project comes first because the reference, group, space and both variable sources
        // depend on it.
        var project = await projectDocumentStore.GetAsync(projectId, cancellationToken);
        var projectReference = GetProjectReference(project, gitRef, runbookId);
        var projectGroup = await projectGroupDocumentStore.Query(QueryOptions.ApplyChecksToResultsOnly()).Where(pg => pg.Id == project.ProjectGroupId).FirstOrDefaultAsync(cancellationToken);
        var space = queryExecutor.LoadRequired<Space>(project.SpaceId.Value);
        var environment = string.IsNullOrEmpty(environmentId) ? null : await deploymentEnvironmentDocumentStore.ApplyChecksToResultsOnly().Query().Where(x => x.Id == environmentId).FirstOrDefaultAsync(cancellationToken);
        var channel = string.IsNullOrEmpty(channelId) ? null : await channelDocumentStore.GetOrNull(channelId, QueryOptions.ApplyChecksToResultsOnly(), cancellationToken);
        var tenant = string.IsNullOrEmpty(tenantId) ? null : await tenantDocumentStore.ApplyChecksToResultsOnly().Query().Where(x => x.Id == tenantId).FirstOrDefaultAsync(cancellationToken);
        var machine = string.IsNullOrEmpty(machineId) ? null : await deploymentTargetDocumentStore.ApplyChecksToResultsOnly().Query().Where(x => x.Id == machineId).FirstOrDefaultAsync(cancellationToken);
        // The user is the current principal, not anyone named in the request.
        var user = await userDocumentStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);
        var (projectVariables, libraryVariables) = await variableService.GetVariables(projectReference, cancellationToken);
        var tenantVariables = await GetTenantVariables(tenant, project, environment, cancellationToken);

        // The runbook is loaded before the process because GetProcess picks a deployment or
        // runbook process depending on whether a runbook was found.
        var runbook = await GetRunbook(runbookId, projectReference, cancellationToken);
        var process = await GetProcess(projectReference, runbook, cancellationToken);
        // The action is searched for only in the chosen process, so an action id from another
        // process is not matched there.
        var action = string.IsNullOrEmpty(actionId) ? null : process.FindAction(actionId);

        // The choice follows whether a runbook id was supplied, not whether it was found. The
        // runbook path takes no channel.
        var allPossibleVariables = string.IsNullOrEmpty(runbookId)
            ? await deploymentManifestFactory.CollectForVariablePreview(project, process, environment, channel, projectGroup, user, projectVariables, libraryVariables, tenant,
                space, canonicalTagNameMapper, tenantVariables,
                new ActionTemplateVersionFinder(queryExecutor), cancellationToken)
            : await runbookRunManifestFactory.CollectForVariablePreview(project, runbook, process, environment, projectGroup, user, projectVariables, libraryVariables, tenant,
                space, canonicalTagNameMapper, tenantVariables,
                new ActionTemplateVersionFinder(queryExecutor), cancellationToken);

        var scope = BuildScopeScenario(project, environment, tenant, channel, action, machine, process.OwnerId, role);

        return new VariableEvaluationContext
        {
            Project = project,
            ProjectReference = projectReference,
            ProjectGroup = projectGroup,
            Space = space,
            Environment = environment,
            Channel = channel,
            Tenant = tenant,
            Machine = machine,
            User = user,
            Runbook = runbook,
            Process = process,
            Action = action,
            AllPossibleVariables = allPossibleVariables,
            Scope = scope
        };
    }

    // Projects with Git persistence settings get a Git reference. Every other persistence kind
    // reads from the database.
    private static ProjectReference GetProjectReference(Project project, GitUnknownRef? unknownRef, string? runbookId)
    {
        switch (project.PersistenceSettings)
        {
            case GitPersistenceSettings gitSettings:
                return GetProjectRef(project, unknownRef, runbookId, gitSettings);
            default:
                return new DatabaseProjectReference(project);
        }
    }

    private static ProjectReference GetProjectRef(Project project, GitUnknownRef? unknownRef, string? runbookId, GitPersistenceSettings gitSettings)
    {
        // A missing conversion state counts as runbooks not being in Git.
        var runbooksAreInGit = gitSettings.ConversionState?.RunbooksAreInGit ?? false;
        //If we are trying to view a runbook but the runbooks are not in git we should default to the settings
        if (runbookId != null && !runbooksAreInGit)
        {
            // A runbook preview on a project whose runbooks are still in the database ignores the
            // requested ref and uses the default branch.
            return new GitProjectReference(project, gitSettings.DefaultBranch);
        }

        // With no ref in the request, the default branch is used. Otherwise the unknown ref is
        // converted to a concrete Git ref.
        var gitRef = unknownRef == null ? gitSettings.DefaultBranch : unknownRef.Value!.ToGitRef();
        return new GitProjectReference(project, gitRef);
    }

    // Returns null for a null or empty id. The Git store key is used only when the reference is
    // Git and the project has runbooks in Git, so a Git project with unconverted runbooks still
    // reads them by database id.
    private async Task<Runbook?> GetRunbook(string? runbookId, ProjectReference projectReference, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(runbookId)) return null;
        if (projectReference is GitProjectReference gitProjectReference && projectReference.Project.PersistenceSettings.HasRunbooksInGit())
        {
            return await runbookDocumentStore.ApplyChecksToResultsOnly().GetAsync(new RunbookGitId(gitProjectReference.Id, gitProjectReference.GitRef, runbookId), cancellationToken);
        }

        return await runbookDocumentStore.ApplyChecksToResultsOnly().GetAsync(new RunbookDatabaseId(runbookId), cancellationToken);
    }

    // No runbook means a deployment preview, so the reference's deployment process is loaded.
    private async Task<IProcess?> GetProcess(ProjectReference projectReference, Runbook? runbook, CancellationToken cancellationToken)
    {
        if (runbook == null)
        {
            return await currentDeploymentProcessDocumentStore.ApplyChecksToResultsOnly().GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        }

        if (projectReference is GitProjectReference gitProjectReference && projectReference.Project.PersistenceSettings.HasRunbooksInGit())
        {
            // Git runbook processes are keyed by project id, Git ref and the runbook's legacy
            // string id, rather than by the runbook's process id.
            return await runbookProcessDocumentStore.ApplyChecksToResultsOnly().GetAsync(
                new RunbookProcessGitId(gitProjectReference.Id, gitProjectReference.GitRef, runbook.Id.ToLegacyStringId()),
                cancellationToken);
        }

        // Database runbooks point at their process through RunbookProcessId.
        return await runbookProcessDocumentStore.ApplyChecksToResultsOnly().GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
    }

    private async Task<VariableCollection> GetTenantVariables(Tenant? tenant, Project project, DeploymentEnvironmentBase? environment, CancellationToken cancellationToken)
    {
        // Fetches the tenant's variables for this project and environment. The result is then
        // filtered in place before it is returned.
        var variables = await DeploymentFactory.GetTenantVariables(tenant, project, environment, controlTypeRegistry,
            projectDocumentStore,
            libraryVariableSetDocumentStore,
            tenantVariableDocumentStore,
            tenantDocumentStore,
            deploymentEnvironmentDocumentStore,
            queryExecutor,
            missingVariableFinder,
            commonVariableScopedDeploymentsFeatureToggle,
            cancellationToken);
        
        FilterOutSecretsCannotDecrypt(variables, project.Id);
        return variables;
    }

    private static ScopeScenario BuildScopeScenario(Project project, DeploymentEnvironmentBase? environment, Tenant? tenant, Channel? channel, DeploymentAction? action, DeploymentTarget? deploymentTarget, string ownerId, string? role)
    {
        // Project and the preview flag are set on every scenario. Each other field is added only
        // when its entity or value is present.
        var builder = new ScopeSpecificationBuilder
        {
            { ScopeField.Project, project.Id },
            { ScopeField.IsRunbookPreview, "True" }
        };

        if (environment != null)
            builder[ScopeField.Environment] = environment.Id;

        if (channel != null)
            builder[ScopeField.Channel] = channel.Id;

        if (action != null)
            builder[ScopeField.Action] = action.Id;

        if (deploymentTarget != null)
            builder[ScopeField.Machine] = deploymentTarget.Id;

        // OwnerId is the id of the process that was loaded, so variables scoped to that process
        // apply.
        if (ownerId != null)
            builder[ScopeField.DeploymentProcess] = ownerId;

        // An explicit role wins over the machine's roles. For example, a machine with roles web
        // and db and no role gives Role {web, db}, while role "api" gives "api" whether or not
        // there is a machine.
        if (deploymentTarget != null && role == null)
            builder[ScopeField.Role] = new ScopeValue(deploymentTarget.Roles);
        else if (role != null)
            builder[ScopeField.Role] = role;

        if (tenant != null)
        {
            builder[ScopeField.Tenant] = tenant.Id;

            // Tenant tags are added only when the tenant has at least one, so a tenant without
            // tags sets only the Tenant field.
            if (tenant.TenantTags.Any())
            {
                builder[ScopeField.TenantTag] = new ScopeValue(tenant.GetTenantTags());
            }
        }

        return new ScopeScenario(builder);
    }
    
    // Removes, in place, every variable whose view check is vetoed for the current principal. Each
    // variable is checked as owned by the given owner id within the current space partition.
    private void FilterOutSecretsCannotDecrypt(VariableCollection variableCollection, string ownerId)
    {
        var accessChecker = queryExecutor.GetAccessChecker<RestrictableVariable>();
        // Resolving the lazy partition here resolves it once for all variables checked in the
        // loop.
        var spacePartition = specificSpacePartition.Value;

        variableCollection.RemoveWhere((vr) =>
        {
            var result = accessChecker.CanView(new RestrictableVariable(vr, ownerId, spacePartition));
            return result.IsVetoed;
        });
    }
}

/// <summary>
/// Holds the result of BuildVariableEvaluationContext. Required members are always set. Nullable
/// members are null when their id was not supplied or no match was found.
/// </summary>
public class VariableEvaluationContext
{
    public required Project Project { get; init; }
    public required ProjectReference ProjectReference { get; init; }
    public ProjectGroup? ProjectGroup { get; init; }
    public required Space Space { get; init; }  
    public DeploymentEnvironmentBase? Environment { get; init; }
    public Channel? Channel { get; init; }
    public Tenant? Tenant { get; init; }
    public DeploymentTarget? Machine { get; init; }
    public User? User { get; init; }
    public Runbook? Runbook { get; init; }
    /// <summary>
    /// This is the deployment process when no runbook was requested, otherwise the runbook's
    /// process.
    /// </summary>
    public IProcess? Process { get; init; }
    public DeploymentAction? Action { get; init; }
    public required VariableCollection AllPossibleVariables { get; init; }
    public required ScopeScenario Scope { get; init; }
}
