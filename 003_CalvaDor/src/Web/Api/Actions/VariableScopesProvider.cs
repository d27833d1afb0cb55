/*
 * Builds the lists of values that variables in one variable set can be scoped to, choosing them
 * from the kind of owner named by the set's owner id. The owner id's prefix picks the project,
 * library variable set or deployment path. Each path starts from the same lists of roles,
 * machines, environments and tenant tags, read from the store's full-table cache through the given
 * query executor. Project and deployment owners add deployment process actions and channels on
 * top, and any other owner yields null.
 */
using System;
using System.Linq;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Mappings;

namespace CalvaDor.Web.Api.Actions
{
    public class VariableScopesProvider
    {
        public static readonly ScopeField[] AllowedScopesForLibraryVariables = ScopeField.AllProjectProcessScopes();
        private readonly IOctopusRelationalStore store;
        private readonly IOctopusQueryExecutor transaction;
        private readonly VariableSet model;
        private readonly IOctopusPrincipalInternal octopusPrincipal;

        public VariableScopesProvider(IOctopusRelationalStore store, IOctopusQueryExecutor transaction, VariableSet model, IOctopusPrincipalInternal octopusPrincipal = null)
        {
            this.store = store;
            this.transaction = transaction;
            this.model = model;
            this.octopusPrincipal = octopusPrincipal;
        }

        public VariableScopeValues GetAvailableScopeValues()
        {
            // The owner id must not be null, since the prefix checks call StartsWith on it. The
            // three prefixes differ from each other, so at most one check matches.
            if (IsOwnedByProject()) return GetProjectScopeValues(model.OwnerId);
            if (IsOwnedByVariableSet()) return GetLibraryScopeValues();
            if (IsOwnedByDeployment()) return GetDeploymentScopeValues(model.OwnerId);
            return null;
        }

        private bool IsOwnedByProject() => IsOwnedBy("projects-", model.OwnerId);

        private bool IsOwnedByDeployment() => IsOwnedBy("deployments-", model.OwnerId);

        private bool IsOwnedByVariableSet() => IsOwnedBy("libraryvariablesets-", model.OwnerId);

        private VariableScopeValues GetLibraryScopeValues()
        {
            var scope = new VariableScopeValues();
            scope.Roles.AddRange(GetRoles());
            scope.Machines.AddRange(GetMachines());
            scope.Environments.AddRange(GetEnvironments());
            scope.TenantTags.AddRange(GetTenantTags());
            return scope;
        }

        private bool IsOwnedBy(string ownerPrefix, string ownerId)
        {
            // Matching ignores case, so an owner id of "Projects-1" still takes the project path.
            return ownerId.StartsWith(ownerPrefix, StringComparison.OrdinalIgnoreCase);
        }

        private VariableScopeValues GetProjectScopeValues(string projectId)
        {
            // The project's current deployment process is loaded here, whereas the deployment path
            // uses the process snapshot stored on the release.
            var project = transaction.LoadRequired<Core.Model.Projects.Project>(projectId);
            var process = transaction.LoadRequired<Core.Model.Projects.DeploymentProcess>(project.DeploymentProcessId);
            var result = GetLibraryScopeValues();
            result.Actions.AddRange(GetActions(process));
            // Only channels whose ProjectId equals this project are kept, and they are sorted by
            // name.
            result.Channels.AddRange(store.FullTableCache.ForReadingOnly.Get<Core.Model.Projects.Channel>(transaction)
                .Where(c => c.ProjectId == projectId)
                .ToList()
                .Select(b => new ReferenceDataItem(b.Id, b.Name))
                .OrderBy(o => o.Name)
            );
            return result;
        }

        private VariableScopeValues GetDeploymentScopeValues(string deploymentId)
        {
            var deployment =  transaction.LoadRequired<Core.Model.Projects.Deployment>(deploymentId);
            var release = transaction.LoadRequired<Core.Model.Projects.Release>(deployment.ReleaseId);
            // A deployment is scoped against the process as it was snapshotted for its release,
            // and only that release's channel is offered.
            var process = transaction.LoadRequired<Core.Model.Projects.DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            var channel = transaction.LoadRequired<Core.Model.Projects.Channel>(release.ChannelId);
            var result = GetLibraryScopeValues();
            result.Actions.AddRange(GetActions(process));
            result.Channels.Add(new ReferenceDataItem(channel.Id, channel.Name));
            return result;
        }

        private System.Collections.Generic.IEnumerable<ReferenceDataItem> GetTenantTags()
        {
            return store.FullTableCache.ForReadingOnly.Get<Core.Model.TagSets.TagSet>(transaction)
                .SelectMany(tagSet => tagSet.Tags, (tagSet, tag) => {
                    // The item's id is the canonical name formatted from both the tag set and tag
                    // names, while its label is only the tag name. Two tags named alike in
                    // different sets therefore show the same label but keep distinct ids.
                    var canonicalName = Core.Model.TagSets.CanonicalTagName.FromParts(tagSet.Name, tag.Name);
                    return new ReferenceDataItem(canonicalName.FormattedName, tag.Name);
                });
        }

        private static System.Collections.Generic.IEnumerable<ReferenceDataItem> GetActions(Core.Model.Projects.DeploymentProcess process)
        {
            // Each label prefixes the action's number in the process, so the second action named
            // "Deploy" becomes "2. Deploy".
            return process.AllActions.Select(a => new ReferenceDataItem(a.Id, process.GetActionNumber(a) + ". " + a.Name));
        }

        private System.Collections.Generic.IEnumerable<ReferenceDataItem> GetMachines()
        {
            // Ordering by id after name keeps machines that share a name in a stable order.
            return store.FullTableCache.ForReadingOnly.Get<Core.Model.Machines.DeploymentTargets.DeploymentTarget>(transaction)
                .Select(r => new ReferenceDataItem(r.Id, r.Name))
                .OrderBy(o => o.Name)
                .ThenBy(o => o.Id);
        }

        private System.Collections.Generic.IEnumerable<ReferenceDataItem> GetEnvironments()
        {
            return store.FullTableCache.ForReadingOnly.Get<Core.Model.Environments.DeploymentEnvironment>(transaction)
                .OrderBy(e => e.SortOrder)
                .Select(v => new ReferenceDataItem(v.Id, v.Name))
                .ToList();
        }

        private System.Collections.Generic.IEnumerable<ReferenceDataItem> GetRoles()
        {
            // Roles are gathered from every deployment target, duplicates are removed, and each
            // role string serves as both id and label.
            return store.FullTableCache.ForReadingOnly.Get<Core.Model.Machines.DeploymentTargets.DeploymentTarget>(transaction)
                .SelectMany(r => r.Roles)
                .Distinct()
                .OrderBy(r => r)
                .Select(r => new ReferenceDataItem(r, r));
        }
    }
}
