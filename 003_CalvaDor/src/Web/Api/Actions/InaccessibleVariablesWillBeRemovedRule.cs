/*
 * Filters variable sets before they are returned so that a user sees only the variables and scope
 * values they may view. When one resource is loaded, or a list passes through Filter, the
 * resource's environment, machine and tenant-tag scope values are narrowed to what the principal
 * may see. Variables that fail a view check are then dropped, and for unfrozen sets each remaining
 * variable's IsEditable comes from an edit check. BuildPermissionChecks finds the set's owner,
 * reads cached targets, environments, channels, tenants, tag sets and lifecycles, and builds view
 * and edit predicates keyed by variable id. All four settable properties are read on every
 * filtering path, so they must be set before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class InaccessibleVariablesWillBeRemovedRule : ILoadRule, IFilterListRule<VariableSetResource, VariableSet>
    {
        public IOctopusRelationalTransaction Transaction { get; set; }

        public IOctopusRelationalStore Store { get; set; }
        
        public ILifecycleService LifecycleService { get; set; }
        
        public ISinglePartitionPrincipal SinglePartitionPrincipal { get; set; }

        public string Description => "Only variables that the user has access to view will be returned in the result.";

        /// <summary>
        /// The result depends on the caller's permissions, so this rule reports that it changes the
        /// response.
        /// </summary>
        public bool InvalidatesETag => true;

        /// <summary>
        /// The casts require a VariableSet model and a VariableSetResource resource; any other type
        /// throws InvalidCastException. The context argument is not used here.
        /// </summary>
        public void Loaded(object model, object resource, ISpecialRuleContext context)
        {
            var vs = (VariableSetResource) resource;
            var variableSet = (VariableSet) model;

            FilterVariableSetResource(variableSet, vs);
        }

        void FilterVariableSetResource(VariableSet set, VariableSetResource setResource)
        {
            // Environments are narrowed first because RestrictMachines keeps only machines in the
            // environments left here, so swapping the order would let machines from hidden
            // environments through.
            setResource.ScopeValues.Environments = RestrictEnvironments(setResource.ScopeValues.Environments);

            // Targets and tenants are read with all permissions so the lists are complete; what
            // the user may see is decided below against SinglePartitionPrincipal.
            var aggregations = Store.FullTableCache.ForReadingOnly.Get<DeploymentTarget, Tenant>(Transaction.AsUserWithAllPermissions());
            var machines = aggregations.Item1;
            var tenants = aggregations.Item2;

            // Only machines already named in the resource's scope values are considered, and an id
            // with no matching cached target is dropped.
            var scopeMachineIds = setResource.ScopeValues.Machines.Select(m => m.Id).ToReferenceCollection();
            var scopeMachines = machines.Where(m => scopeMachineIds.Contains(m.Id)).ToArray();

            // Both wrapped functions are shared by the machine and tenant-tag restrictions, so the
            // same tenant and tag checks serve both.
            Func<string, bool> isAuthorizedToViewTenant = FunctionExtensions.Memoize<string, bool>(tenantId => SinglePartitionPrincipal.IsAuthorizedFor(Permission.TenantView, tenantId));
            var tenantTagResolver = new TenantTagResolver(tenants);
            Func<string, string[]> resolveTenantTag = FunctionExtensions.Memoize<string, string[]>(tenantTagId => tenantTagResolver.Resolve(tenantTagId));

            setResource.ScopeValues.Machines = RestrictMachines(scopeMachines, setResource.ScopeValues.Environments, isAuthorizedToViewTenant, resolveTenantTag);
            setResource.ScopeValues.TenantTags = RestrictTenantTags(setResource.ScopeValues.TenantTags, isAuthorizedToViewTenant, resolveTenantTag);

            // The predicates are built from the model set's variables and then applied to the
            // resource's variables by id.
            var (userCanView, userCanEdit) = BuildPermissionChecks(set);

            // Because the view predicate uses Any over model variables with the same id, a
            // resource variable whose id matches no model variable is removed too.
            setResource.Variables.RemoveWhere(vr => !userCanView(vr.Id));

            // For a frozen set IsEditable is left as it came on the resource.
            if (!set.IsFrozen)
            {
                foreach (var variable in setResource.Variables)
                {
                    variable.IsEditable = userCanEdit(variable.Id);
                }
            }
        }

        /// <summary>
        /// Each tag's Id holds a canonical tag name, which is mapped to a tag id and resolved to
        /// tenant ids; the tag is kept only if the user may view every one of those tenants. For
        /// example, a tag covering tenants A and B is dropped when only A is viewable, while a tag
        /// resolving to no tenants is kept, since All over an empty list is true.
        /// </summary>
        List<ReferenceDataItem> RestrictTenantTags(IEnumerable<ReferenceDataItem> tenantTags, Func<string, bool> isAuthorizedToViewTenant, Func<string, string[]> resolveTenantTag)
        {
            var tagSets = Store.FullTableCache.ForReadingOnly.Get<TagSet>(Transaction);
            var tenantTagMapper = new CanonicalTagNameMapper(new DocumentList<TagSet>(tagSets));
            return tenantTags.Where(
                    tenantTag  =>
                    {
                        var tagId = tenantTagMapper.GetTagIdFromCanonicalTagName(tenantTag.Id);
                        var resolvedTenantIds = resolveTenantTag(tagId);
                        return resolvedTenantIds.All(isAuthorizedToViewTenant);
                    })
                .ToList();
        }

        /// <summary>
        /// Only the view predicate is applied, directly to the model; scope values and IsEditable
        /// are not touched on this path.
        /// </summary>
        public void FilterVariableSet(VariableSet set)
        {
            var (userCanView, _) = BuildPermissionChecks(set);

            set.Variables.RemoveWhere(vr => !userCanView(vr.Id));
        }

        /// <summary>
        /// The owner is looked up as a project, then as a library variable set, then as a
        /// deployment, and the first one found wins; if none exists, ResourceNotFoundException is
        /// thrown with the owner id. Loads run through the system runner.
        /// </summary>
        private (Func<string, bool> UserCanView, Func<string, bool> UserCanEdit) BuildPermissionChecks(VariableSet set)
        {
            var queryExecutor = Transaction.AsSystemRunner();

            var owner = queryExecutor.Load<Project>(set.OwnerId) as IHaveVariables;
            owner = owner ?? queryExecutor.Load<LibraryVariableSet>(set.OwnerId);
            owner = owner ?? queryExecutor
                        .Load<Deployment>(set.OwnerId);

            if (owner == null)
                throw new ResourceNotFoundException(set.OwnerId);

            // Library variable sets use the library permissions and also need environment view in
            // the view check.
            var isLibraryVariableSet = owner is LibraryVariableSet;

            var (machines, allEnvironments, allChannels, allTenants, allTags) =
                Store.FullTableCache.ForReadingOnly.Get<DeploymentTarget, DeploymentEnvironment, Channel, Tenant,
                    TagSet>(queryExecutor);
            // This is null for a library variable set owner, since LoadProjectLifecycles handles
            // only projects and deployments.
            var lifecycles = LoadProjectLifecycles(LifecycleService, owner, queryExecutor);

            var userCanView = BuildViewPermissionFilter(isLibraryVariableSet, owner, machines, allEnvironments, allChannels, allTenants, allTags, lifecycles, set.Variables);
            var userCanEdit = BuildIsEditableUpdater(isLibraryVariableSet, owner, machines, allEnvironments,
                allChannels, allTenants, allTags, lifecycles, set.Variables);
            return (userCanView, userCanEdit);
        }

        /// <summary>
        /// A project gets all lifecycles the lifecycle service returns for it; a deployment gets
        /// the single lifecycle of its release, loaded through ReleaseId; any other owner gets
        /// null.
        /// </summary>
        private static List<Lifecycle> LoadProjectLifecycles(ILifecycleService lifecycleService, IHaveVariables owner, IOctopusQueryExecutor queryExecutor)
        {
            if (owner is Project project)
            {
                return lifecycleService.GetAllLifecycles(queryExecutor, project).ToList();
            }

            if (owner is Deployment deployment)
            {
                var release = queryExecutor.LoadRequired<Release>(deployment.ReleaseId);
                var releaseLifecycle = lifecycleService.GetLifecycle(queryExecutor, release);
                return new List<Lifecycle> { releaseLifecycle };
            }

            return null;
        }

        private Func<string, bool> BuildViewPermissionFilter(
            bool isLibraryVariableSet,
            IHaveVariables owner,
            IReadOnlyList<DeploymentTarget> machines,
            IReadOnlyCollection<DeploymentEnvironment> allEnvironments,
            IReadOnlyList<Channel> allChannels, 
            IReadOnlyList<Tenant> allTenants, 
            IReadOnlyList<TagSet> allTags,
            IReadOnlyList<Lifecycle> lifecycles,
            VariableCollection setVariables)
        {
            var managingPermission =
                isLibraryVariableSet ? Permission.LibraryVariableSetView : Permission.ProjectVariableView;

            // The two checks differ in permission and in the final flag, false here and true for
            // the environment check.
            var canView = VariablePermissions.StartPermissionCheck(managingPermission, owner, SinglePartitionPrincipal,
                machines,
                allEnvironments, allChannels, allTenants,allTags, lifecycles, false);

            var canViewEnvironment = VariablePermissions.StartPermissionCheck(Permission.EnvironmentView, owner, 
                SinglePartitionPrincipal,
                machines,
                allEnvironments,
                allChannels, 
                allTenants, 
                allTags,
                lifecycles,
                true);

            // Each call scans the set's variables for the id and passes if any match passes. For a
            // library set, a variable allowed by LibraryVariableSetView but failing the
            // EnvironmentView check is hidden; for a project only canView counts.
            return id => setVariables.Where(x => x.Id == id)
                .Any(x => canView(x) && (!isLibraryVariableSet || canViewEnvironment(x)));
        }

        private Func<string, bool> BuildIsEditableUpdater(
            bool isLibraryVariableSet,
            IHaveVariables owner,
            IReadOnlyList<DeploymentTarget> machines, 
            IReadOnlyCollection<DeploymentEnvironment> allEnvironments,  
            IReadOnlyList<Channel> allChannels, 
            IReadOnlyList<Tenant> allTenants, 
            IReadOnlyList<TagSet> allTags,
            IReadOnlyList<Lifecycle> lifecycles,
            VariableCollection setVariables)
        {
            // Unlike the view filter, editing has no extra environment check, even for library
            // variable sets.
            var managingPermission =
                isLibraryVariableSet ? Permission.LibraryVariableSetEdit : Permission.ProjectVariableEdit;

            var canEdit = VariablePermissions.StartPermissionCheck(managingPermission, owner, SinglePartitionPrincipal, machines, allEnvironments, 
                allChannels, allTenants, allTags, lifecycles, true);

            return id => setVariables.Where(x => x.Id == id).Any(x => canEdit(x));
        }

        /// <summary>
        /// Item1 is the resource and Item2 the model, so each pair is filtered in place exactly as
        /// a single load would be.
        /// </summary>
        public void Filter(IList<Tuple<VariableSetResource, VariableSet>> collection, ISpecialRuleContext context)
        {
            foreach (var item in collection)
            {
                Loaded(item.Item2, item.Item1, context);
            }
        }

        /// <summary>
        /// A machine is kept if it belongs to at least one visible environment, all of its tenants
        /// are viewable, and all tenants resolved from all of its tenant tags are viewable; empty
        /// or null tenant lists pass. For example, a machine in a visible and a hidden environment
        /// is kept through Overlaps. The result is sorted by name, then id.
        /// </summary>
        private static List<ReferenceDataItem> RestrictMachines(IEnumerable<DeploymentTarget> machines, 
            List<ReferenceDataItem> restrictedEnvironments,
            Func<string, bool> isAuthorizedToViewTenant, 
            Func<string, IEnumerable<string>> resolveTenantTag)
        {
            var restrictedEnvironmentIds = restrictedEnvironments
                .Select(x => x.Id)
                .ToHashSet();

            return machines
                .Where(m => m.EnvironmentIds.Overlaps(restrictedEnvironmentIds))
                .Where(m => m.TenantIds.IsNullOrEmpty() || m.TenantIds.All(isAuthorizedToViewTenant))
                .Where(m => m.TenantTags.IsNullOrEmpty() || m.TenantTags.SelectMany(resolveTenantTag).All(isAuthorizedToViewTenant))
                .Select(x => new ReferenceDataItem(x.Id, x.Name))
                .OrderBy(x => x.Name)
                .ThenBy(x => x.Id)
                .ToList();
        }

        List<ReferenceDataItem> RestrictEnvironments(IEnumerable<ReferenceDataItem> environments)
        {
            // An environment stays only if the principal holds EnvironmentView for its id.
            return environments
                .Where(e => SinglePartitionPrincipal.IsAuthorizedFor(Permission.EnvironmentView, e.Id))
                .ToList();
        }
    }
}
