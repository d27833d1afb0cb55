/*
 * Builds the lists of values that variables in a variable set can be scoped to, depending on
 * whether the set's owner id marks it as a project, a library variable set or a deployment.
 * GetAvailableScopeValues picks the branch from the owner id prefix. Each branch starts from the
 * library list of roles, machines, environments and tenant tags, and the project and deployment
 * branches then append actions and channels. The project branch also appends processes. Most
 * lookups run with all permissions, while machines and environments apply permission checks to
 * results only. Git schema errors are absorbed, so a project still gets its library values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Resources;
using Octopus.Core.Extensions;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Variables;

namespace Octopus.Core.Features
{
    /// <summary>
    /// Holds only injected stores, queries, toggles and a loader, and keeps no state between calls,
    /// so one instance can serve concurrent requests.
    /// </summary>
    public class VariableScopesProvider : IVariableScopesProvider
    {
        /// <summary>
        /// Library variable sets may be scoped by environment, machine, role and tenant tag. This
        /// array is exposed for callers that check scopes, and matches the roles, machines,
        /// environments and tenant tags that GetLibraryScopeValues below gathers.
        /// </summary>
        public static readonly ScopeField[] AllowedScopesForLibraryVariables = [
            ScopeField.Environment,
            ScopeField.Machine,
            ScopeField.Role,
            ScopeField.TenantTag
        ];

        private readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        private readonly IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery;
        private readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        private readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;
        private readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public VariableScopesProvider(
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<TagSet, string> tagSetDocumentStore,
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
            IReadOnlyGitDocumentQuery<Runbook, RunbookIdentifier> runbookGitDocumentQuery,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            TargetTagSetsFeatureToggle targetTagSetsFeatureToggle,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader
        )
        {
            this.channelDocumentStore = channelDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.tagSetDocumentStore = tagSetDocumentStore;
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.runbookGitDocumentQuery = runbookGitDocumentQuery;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        /// <summary>
        /// Returns null when the owner id carries none of the three prefixes. The test ignores
        /// case, so an owner id such as "Projects-1" still takes the project branch.
        /// </summary>
        public async Task<VariableScopeValues?> GetAvailableScopeValues(VariableSet model, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            if (IsOwnedBy("projects-", model.OwnerId))
            {
                var project = await projectDocumentStore.WithQueryContext(queryExecutor.AsUserWithAllPermissions().QueryContext).GetAsync(model.OwnerId, cancellationToken);
                // Assumes a project-owned model is a ProjectVariables. When its ProjectPath is
                // null or carries no Git ref, the project's own path is used, and that decides
                // whether the reference is a Git one further down.
                var projectReference = ProjectReference.FromProjectPath(project, ((ProjectVariables)model).ProjectPath as ProjectPathWithGitRef ?? project.ToProjectPath());

                return await GetProjectScopeValues(projectReference, queryExecutor, cancellationToken);
            }

            if (IsOwnedBy("libraryvariablesets-", model.OwnerId))
            {
                return await GetLibraryScopeValues(queryExecutor, cancellationToken);
            }

            if (IsOwnedBy("deployments-", model.OwnerId))
            {
                // The owner id itself is converted to the deployment id, so the deployment branch
                // can only be reached with ids that match the "deployments-" prefix.
                return await GetDeploymentScopeValues(model.OwnerId.ToDeploymentId(), queryExecutor, cancellationToken);
            }

            return null;
        }

        /// <summary>
        /// Creates a fresh result on every call, so callers can append project- or
        /// deployment-specific entries without affecting one another. The four lookups are awaited
        /// one after another in this order.
        /// </summary>
        private async Task<VariableScopeValues> GetLibraryScopeValues(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            VariableScopeValues result = new();

            result.Roles.AddRange(await GetRoles(queryExecutor, cancellationToken));
            result.Machines.AddRange(await GetMachines(queryExecutor, cancellationToken));
            result.Environments.AddRange(await GetEnvironments(queryExecutor, cancellationToken));
            result.TenantTags.AddRange(await GetTenantTags(queryExecutor, cancellationToken));

            return result;
        }

        /// <summary>
        /// Uses an ordinal case-insensitive prefix match, so "Deployments-12" matches
        /// "deployments-". The instance call means ownerId must not be null.
        /// </summary>
        static bool IsOwnedBy(string ownerPrefix, string ownerId)
        {
            return ownerId.StartsWith(ownerPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads the process first because it serves two purposes: its actions are added when it
        /// exists, and its OwnerId names the deployment process entry.
        /// </summary>
        public async Task<VariableScopeValues> GetProjectScopeValues(ProjectReference projectReference, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var process = await GetDeploymentProcess(queryExecutor, projectReference, cancellationToken); 

            var result = await GetLibraryScopeValues(queryExecutor, cancellationToken);

            if (process != null)
            {
                // Actions are left out when the process could not be loaded, for example after a
                // Git schema error in GetDeploymentProcess.
                result.Actions.AddRange(GetActions(process));
            }

            // Lists every channel of the project with elevated options, ordered by name.
            result.Channels.AddRange((await channelDocumentStore.GetForProjectAsync(projectReference.Id, QueryOptions.AsUserWithAllPermissions(), cancellationToken)).Select(b => new ReferenceDataItem(b.Id, b.Name)).OrderBy(o => o.Name));

            // One deployment process entry is always added. When no process was loaded, the
            // project id stands in as its id, so callers still see a deployment process option.
            result.Processes.Add(new ProcessReferenceDataItem(process?.OwnerId ?? projectReference.Id.Value, "Deployment Process", ProcessType.Deployment));
            // If the GitDocumentQuery call fails because the Git.Schema version is less the expected version then
            // there are no runbooks defined as Git Runbooks
            if (projectReference is GitProjectReference gitProjectReference && gitProjectReference.RunbooksAreInGit)
            {
                // AddRange stays inside the try so that a GitSchemaException raised while the Git
                // runbook query is enumerated is also caught, not only one raised when the query
                // is created.
                try
                {
                    var gitRunbooks = runbookGitDocumentQuery
                        .QueryAsUserWithAllPermissions(projectReference.Id, gitProjectReference.GitRef)
                        .Select(x => new ProcessReferenceDataItem(x.Id.ToLegacyStringId(), x.Name, ProcessType.Runbook));
                    result.Processes.AddRange(gitRunbooks);
                }
                catch (GitSchemaException)
                {
                }
            }
            else
            {
                // Also runs for Git projects whose runbooks are not stored in Git. The anonymous
                // projection reads only Id and Name. AsEnumerable moves the rest into memory, so
                // ToLegacyStringId runs on the client rather than in the query.
                var runbooks = runbookDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                    .AsUserWithAllPermissions()
                    .Query()
                    .Where(x => x.ProjectId == projectReference.Id)
                    .Select(x => new { x.Id, x.Name })
                    .AsEnumerable()
                    .Select(x => new ProcessReferenceDataItem(x.Id.ToLegacyStringId(), x.Name, ProcessType.Runbook));
                result.Processes.AddRange(runbooks);
            }

            return result;
        }

        /// <summary>
        /// A project counts as templated only when both the template slug and the version
        /// constraint are set, and then its process comes from the template snapshot. Otherwise the
        /// current process is read with elevated permissions. A GitSchemaException yields null,
        /// which leads the caller to skip actions.
        /// </summary>
        async Task<DeploymentProcess?> GetDeploymentProcess(IOctopusQueryExecutor queryExecutor, ProjectReference projectReference, CancellationToken cancellationToken)
        {
            try
            {
                return projectReference.ProjectTemplateSlug is not null && projectReference.ProjectTemplateVersionUpgradeConstraint is not null
                    ? await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken)
                    : await currentDeploymentProcessDocumentStore.WithQueryContext(queryExecutor.QueryContext).AsUserWithAllPermissions().GetAsync(projectReference.DeploymentProcessId, cancellationToken);
            }
            catch (GitSchemaException)
            {
                return null;
            }
        }

        /// <summary>
        /// Uses the process snapshot recorded on the release, not the project's current process, so
        /// actions match what that release deploys. Only the release's own channel is added, and no
        /// processes are listed.
        /// </summary>
        private async Task<VariableScopeValues> GetDeploymentScopeValues(DeploymentId deploymentId, IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            // One elevated executor is reused for all three loads, which chain from deployment to
            // release to process snapshot, so each load depends on the one before it.
            var elevatedTransaction = queryExecutor.AsUserWithAllPermissions();

            var deployment = await elevatedTransaction.LoadRequiredAsync<Deployment, DeploymentId>(deploymentId, cancellationToken);
            var release = await elevatedTransaction.LoadRequiredAsync<Release, ReleaseId>(deployment.ReleaseId, cancellationToken);
            var process = await elevatedTransaction.LoadRequiredAsync<DeploymentProcess, DeploymentProcessIdentifier>(
                release.ProjectDeploymentProcessSnapshotId,
                cancellationToken);

            var channel = await channelDocumentStore.Get(release.ChannelId.Value, QueryOptions.AsUserWithAllPermissions(), cancellationToken);

            var result = await GetLibraryScopeValues(queryExecutor, cancellationToken);
            result.Actions.AddRange(GetActions(process));
            result.Channels.Add(new ReferenceDataItem(channel.Id, channel.Name));

            return result;
        }

        /// <summary>
        /// Reads tag sets scoped to tenants from the full table cache. Free-text sets are skipped,
        /// so only sets with a fixed tag list contribute. Results are not sorted and follow the
        /// query's order.
        /// </summary>
        async Task<IEnumerable<ReferenceDataItem>> GetTenantTags(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var tagSets = await tagSetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .Where(t => t.Scopes.Contains(TagSetScopes.Tenant))
                .ToListAsync(cancellationToken);

            var tenantTags = new List<ReferenceDataItem>();
            foreach (var tagSet in tagSets)
            {
                if (tagSet.Type == TagSetTypes.FreeText)
                    continue;

                foreach (var tag in tagSet.Tags)
                {
                    // The id is the canonical name built from the tag set name and the tag name,
                    // while the display name is the tag name alone. Two sets that share a tag name
                    // therefore give two entries with the same label but different ids.
                    tenantTags.Add(new ReferenceDataItem(CanonicalTagName.FromParts(tagSet.Name, tag.Name).FormattedName, tag.Name));
                }
            }

            return tenantTags;
        }

        /// <summary>
        /// Labels each resolved action with the number that GetActionNumber gives it, followed by a
        /// dot and the name, so an action numbered 2 and named "Deploy web" becomes "2. Deploy
        /// web".
        /// </summary>
        static IEnumerable<ReferenceDataItem> GetActions(DeploymentProcess process)
        {
            return process.GetAllResolvedActions()
                .Select(a => new ReferenceDataItem(a.Id, $"{process.GetActionNumber(a)}. {a.Name}"));
        }

        /// <summary>
        /// Permission checks apply to the results, so each caller sees only the targets they may
        /// view. Ordering by name and then by id keeps targets that share a name in a stable order.
        /// </summary>
        async Task<IEnumerable<ReferenceDataItem>> GetMachines(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            return await deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query()
                .OrderBy(o => o.Name)
                .ThenBy(o => o.Id)
                .Select(r => new ReferenceDataItem(r.Id, r.Name))
                .ToListAsync(cancellationToken);
        }

        async Task<IEnumerable<ReferenceDataItem>> GetEnvironments(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            // Only static and parent environments are offered, ordered by their configured
            // SortOrder rather than by name.
            var environmentTypes = new List<DeploymentEnvironmentType> { DeploymentEnvironmentType.Static, DeploymentEnvironmentType.Parent };
            return await deploymentEnvironmentDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query()
                .Where(e => environmentTypes.Contains(e.Type))
                .OrderBy(e => e.SortOrder)
                .Select(v => new ReferenceDataItem(v.Id, v.Name))
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Flattens every target's roles, with duplicates removed, and uses each role string as
        /// both id and name. With the toggle on, Union also drops tag names that are already target
        /// roles. For example, targets with "web" and "db" plus a tag set with "web" and "cache"
        /// give "cache", "db", "web".
        /// </summary>
        async Task<IEnumerable<ReferenceDataItem>> GetRoles(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var rolesFromDeploymentTargets = await deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .Select(x => x.Roles)
                .SelectMany(r => r)
                .Distinct()
                .ToListAsync(cancellationToken);

            // Roles in target tag sets are only included when the TargetTagSets toggle is enabled.
            if (targetTagSetsFeatureToggle.IsEnabled)
            {
                var rolesFromTargetTagSets = await GetRolesFromTargetTagSets(queryExecutor, cancellationToken);

                return rolesFromDeploymentTargets
                    .Union(rolesFromTargetTagSets)
                    .OrderBy(r => r)
                    .Select(r => new ReferenceDataItem(r, r));
            }

            return rolesFromDeploymentTargets
                .OrderBy(r => r)
                .Select(r => new ReferenceDataItem(r, r));
        }

        /// <summary>
        /// Mirrors GetTenantTags but reads sets scoped to targets and returns bare tag names
        /// instead of canonical ones. The same name from two sets appears twice here, and the Union
        /// in GetRoles removes the duplicate.
        /// </summary>
        async Task<IEnumerable<string>> GetRolesFromTargetTagSets(IOctopusQueryExecutor queryExecutor, CancellationToken cancellationToken)
        {
            var tagSets = await tagSetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .AsUserWithAllPermissions()
                .WithFullTableCache()
                .Query()
                .Where(t => t.Scopes.Contains(TagSetScopes.Target))
                .ToListAsync(cancellationToken);

            var roles = new List<string>();
            foreach (var tagSet in tagSets)
            {
                if (tagSet.Type == TagSetTypes.FreeText)
                    continue;

                foreach (var tag in tagSet.Tags)
                {
                    roles.Add(tag.Name);
                }
            }

            return roles;
        }
    }
}
