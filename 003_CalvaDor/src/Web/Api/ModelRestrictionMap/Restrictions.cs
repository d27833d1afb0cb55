/*
 * Declares per-document-type authorization rules for the web API. Each DocumentRestrictions
 * subclass registers, in its constructor, scoped view/edit/create/delete permissions and extra
 * Restriction<T> checks that can veto viewing, creating, updating or deleting a document. The team
 * and scoped-user-role checks stop anyone from attaching a role that grants AdministerSystem
 * unless they hold that permission in the system partition. Spaces stay visible beyond SpaceView
 * wherever the user holds any permission, for single documents and for SQL list filters alike.
 * Tenant checks capture the tenant's project-to-environment links before modification and compare
 * them on update, so environments the user cannot view are neither added nor removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using FluentValidation;
using Newtonsoft.Json.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.Templates;
using Octopus.Core.Model.Security;
using Octopus.Core.Model.Server;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Api.Extensions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;
using Octopus.Core;
using Octopus.CoreUtilities;
using Octopus.Core.Model.Deployments;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class ScopedUserRoleRestriction : DocumentRestrictions<ScopedUserRole>
    {
        public ScopedUserRoleRestriction()
        {
            // The four permissions follow the view, edit, create, delete order used by the other
            // registrations, so TeamEdit governs every operation on a scoped user role except
            // viewing.
            AddScopedRestriction(Permission.TeamView, Permission.TeamEdit, Permission.TeamEdit, Permission.TeamEdit);
            Add<ScopedUserRoleChangesMustNotElevateAccessRestriction>();
        }
    }
    
    public class ScopedUserRoleChangesMustNotElevateAccessRestriction : Restriction<ScopedUserRole>
    {
        public override RestrictionResult CanCreate(ScopedUserRole model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => ValidateChanges(model, principal, queryExecutor);

        public override RestrictionResult CanUpdate(ScopedUserRole model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => ValidateChanges(model, principal, queryExecutor);

        /// <summary>
        /// Create and update share this check. A role without AdministerSystem passes outright.
        /// Otherwise the caller must hold AdministerSystem themselves. For example, assigning a
        /// role that grants AdministerSystem succeeds only for a caller who is already a system
        /// administrator.
        /// </summary>
        private RestrictionResult ValidateChanges(ScopedUserRole model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // The role is loaded with all permissions, so the lookup is not narrowed by what the
            // caller may view; the check depends only on what the role grants.
            var role = queryExecutor.AsUserWithAllPermissions().Load<UserRole>(model.UserRoleId);
            if (!role.GrantedSystemPermissions.Contains(Permission.AdministerSystem))
                return RestrictionResult.Allow();
            // Going back to the root principal and narrowing it to the system partition means a
            // permission held only inside some space does not satisfy this check.
            return principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance).HasPermission(Permission.AdministerSystem);
        }
    }
    
    public class ServerConfigurationRestriction : DocumentRestrictions<ServerConfiguration>
    {
        public ServerConfigurationRestriction()
        {
            Add<SystemAdministratorsOnlyRestriction<ServerConfiguration>>();
        }
    }
    
    public class SmtpConfigurationRestriction : DocumentRestrictions<SmtpConfiguration>
    {
        public SmtpConfigurationRestriction()
        {
            Add<SystemConfiguratorsOnlyRestriction<SmtpConfiguration>>();
        }
    }
    
    public class SpacesRestrictions : DocumentRestrictions<Space>
    {
        public SpacesRestrictions()
        {
            Add<SpaceRestriction>();
        }
    }
    
    public class SpaceRestriction : ScopeRestriction<Space, SpacesRestrictions>
    {
        readonly ISpacePartitionsFactory spacePartitionsFactory;
        
        public SpaceRestriction(SpacesRestrictions modelScopes,
            RestrictionSqlClause restrictionSqlClause,
            Lazy<ModelAuthorizer> modelAuthorizer,
            ScopeRestrictionDataGetter<Space, SpacesRestrictions> scopedValuesGetter,
            RestrictionDataModificationStore<Space, ScopeRestrictionUnmodifiedData, ScopeRestrictionDataGetter<Space, SpacesRestrictions>> dataModificationStore,
            ISpacePartitionsFactory spacePartitionsFactory) : base(modelScopes, restrictionSqlClause, modelAuthorizer, scopedValuesGetter, dataModificationStore)
        {
            this.spacePartitionsFactory = spacePartitionsFactory;
            // These four values also fill the viewPermission and updatePermission used in this
            // class's veto messages.
            Initialise(Permission.SpaceView, Permission.SpaceEdit, Permission.SpaceCreate, Permission.SpaceDelete);
        }

        public override RestrictionResult CanViewDocumentType(ISinglePartitionPrincipal principal)
        {
            // When the base permission check denies viewing the Space type, access is still
            // granted if at least one space gives the user any permission at all.
            var result = base.CanViewDocumentType(principal);
            if (!result.IsAllowed)
                return CanAccessDataWithinAtLeastOneSpace(principal);
            return result;
        }

        public override RestrictionResult CanUpdate(Space model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var result = base.CanUpdate(model, principal, queryExecutor);
            if (result.IsAllowed)
                return result;
            
            //let the space owners edit their spaces
            var spacePrincipal = principal.GetRootPrincipal().LimitToSinglePartition(new SpecificSpacePartition(model));
            // Space owners are recognised only by membership of this role in the space being
            // updated, and only after the plain edit permission has been refused.
            if (!spacePrincipal.IsInRole("userroles-spacemanager"))
                return RestrictionResult.Veto($"You have to have either {updatePermission} permission or be a space owner.");
            
            return RestrictionResult.Allow();
        }

        /// <summary>
        /// Wraps the base filter so list queries also include spaces reachable through any
        /// permission. A new filter instance is built on each access.
        /// </summary>
        public override Maybe<IRestrictionFilter<Space>> CanViewFilters =>
            new SpaceRestrictionFilter(
                base.CanViewFilters,
                SpacesWhereUserCanHasAccess,
                viewPermission).AsSome<IRestrictionFilter<Space>>();

        private RestrictionResult CanAccessDataWithinAtLeastOneSpace(ISinglePartitionPrincipal principal)
        {
            // SpacesWhereUserCanHasAccess yields lazily, so Any() stops at the first space that
            // grants a permission instead of checking every space.
            if (!SpacesWhereUserCanHasAccess(principal).Any())
                return RestrictionResult.Veto($"You have to have either {viewPermission} permission or access to the data within at least one space.");

            return RestrictionResult.Allow();
        }
        
        IEnumerable<Space> SpacesWhereUserCanHasAccess(ISinglePartitionPrincipal principal)
        {
            // The system partition is excluded. Visit turns every partition that is not a specific
            // space into null, and NotNull drops those entries, leaving only real spaces.
            var allSpaces = spacePartitionsFactory.FromSpacePartitionsDefinition(SpacePartitionsDefinition.AllPartitionsExcludingSystem()).All();
            var allSepcificSpaces = allSpaces.Select(
                p => p.Visit(
                    sp => sp,
                    _ => (ISpecificSpacePartition) null))
                .NotNull();
            
            foreach (var allSepcificSpace in allSepcificSpaces)
            {
                // Each space is tested against the root principal narrowed to that one space, so a
                // permission held in space A does not make space B visible.
                if(principal.GetRootPrincipal().LimitToSinglePartition(allSepcificSpace).HasAnyPermissions())
                    yield return allSepcificSpace.Space;
            }
        }
    }

    class SpaceRestrictionFilter : IRestrictionFilter<Space>
    {
        readonly Maybe<IRestrictionFilter<Space>> permissionBasedFilter;
        readonly Func<ISinglePartitionPrincipal, IEnumerable<Space>> getIdsOfSpacesWhereUserCanAccessData;
        readonly Permission viewPermission;
        /// <summary>
        /// SQL condition that is always false, so the query returns no rows when the user can reach
        /// no space.
        /// </summary>
        const string None = "1!=1";

        public SpaceRestrictionFilter(Maybe<IRestrictionFilter<Space>> permissionBasedFilter, Func<ISinglePartitionPrincipal, IEnumerable<Space>> getIdsOfSpacesWhereUserCanAccessData, Permission viewPermission)
        {
            this.permissionBasedFilter = permissionBasedFilter;
            this.getIdsOfSpacesWhereUserCanAccessData = getIdsOfSpacesWhereUserCanAccessData;
            this.viewPermission = viewPermission;
        }
        
        public string CreateSqlFilterConditionFor(ISinglePartitionPrincipal principal)
        {
            // The base filter is used only when the user holds the view permission and a base
            // filter exists. In every other case the visible set is built from the per-space
            // permission scan below.
            if(principal.HasPermission(viewPermission).IsAuthorized && permissionBasedFilter.Some())
                return permissionBasedFilter.Value.CreateSqlFilterConditionFor(principal);
            
            // Materialised once, because the list is both tested for emptiness and joined into
            // SQL, and each enumeration would repeat the per-space scan.
            var spaces = getIdsOfSpacesWhereUserCanAccessData(principal).ToList();
            if (!spaces.Any())
                return None;

            // Ids are quoted with embedded single quotes doubled. For spaces "Spaces-1" and "O'x"
            // the condition is Id IN ('Spaces-1','O''x'), and a null Id becomes ''.
            return "Id IN (" + string.Join(",", spaces.Select(space => "'" + space.Id?.Replace("'", "''") + "'")) + ")";
        }

        /// <summary>
        /// A space is included if the base filter allows it. Otherwise it is included only when the
        /// user holds any permission inside that particular space, which matches the SQL condition
        /// built above.
        /// </summary>
        public RestrictionResult ShouldInclude(Space model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            if (permissionBasedFilter.Some())
            {
                var permissionFilterResult = permissionBasedFilter.Value.ShouldInclude(model, principal, queryExecutor);
                if (permissionFilterResult.IsAllowed)
                    return permissionFilterResult;
            }

            var principalWithSpaces = principal.GetRootPrincipal().LimitToSinglePartition(new SpecificSpacePartition(model));
            if (!principalWithSpaces.HasAnyPermissions())
                return RestrictionResult.Veto($"You have to have either {viewPermission} permission or access to the data within at least one space.");

            return RestrictionResult.Allow();
        }
    }
    
    public class SubscriptionRestriction : DocumentRestrictions<Subscription>
    {
        public SubscriptionRestriction()
        {
            // Subscriptions use their own four permissions in view, edit, create, delete order.
            AddScopedRestriction(Permission.SubscriptionView, Permission.SubscriptionEdit, Permission.SubscriptionCreate, Permission.SubscriptionDelete);
        }
    }
    
    public class TagRestriction : DocumentRestrictions<Tag>
    {
        public TagRestriction()
        {
            // Tags are governed by tag set permissions, with TagSetEdit in both the view and edit
            // slots.
            AddScopedRestriction(Permission.TagSetEdit, Permission.TagSetEdit, Permission.TagSetCreate, Permission.TagSetDelete);
        }
    }
    
    public class TagSetRestriction : DocumentRestrictions<TagSet>
    {
        public TagSetRestriction()
        {
            // Tag sets put Permission.None in the view slot and tag set permissions in the other
            // three.
            AddScopedRestriction(Permission.None, Permission.TagSetEdit, Permission.TagSetCreate, Permission.TagSetDelete);
        }
    }
    
    public class TeamRestriction : DocumentRestrictions<Team>
    {
        public TeamRestriction()
        {
            Add<SystemTeamsCannotBeDeletedRestriction>();
            Add<TeamChangesMustNotElevateAccessRestriction>();
            AddScopedRestriction(Permission.TeamView, Permission.TeamEdit, Permission.TeamCreate, Permission.TeamDelete);
        }
    }
    
    public class SystemTeamsCannotBeDeletedRestriction : Restriction<Team>
    {
        public override RestrictionResult CanDelete(Team model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutort)
        {
            // Deletion depends only on the model's CanBeDeleted flag. The caller's permissions are
            // not considered here.
            if (!model.CanBeDeleted)
                return RestrictionResult.Veto("The built-in teams cannot be deleted.");
            return RestrictionResult.Allow();
        }
    }
    
    public class TeamChangesMustNotElevateAccessRestriction : Restriction<Team>
    {
        public override RestrictionResult CanCreate(Team model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => ValidateChanges(model, principal, queryExecutor);

        public override RestrictionResult CanUpdate(Team model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
            => ValidateChanges(model, principal, queryExecutor);

        /// <summary>
        /// Looks up, across every space, the roles already assigned to this team by stored scoped
        /// user roles. If any of those roles grants AdministerSystem, the caller must hold
        /// AdministerSystem in the system partition. A team with no stored role assignments passes.
        /// </summary>
        private RestrictionResult ValidateChanges(Team model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // query for all spaces where the team has a role
            var executor = queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions());
            var scopedUserRolesWhereTeamIsAssigned = executor.Query<ScopedUserRole>()
                .Where(sur => sur.TeamId == model.Id)
                .ToList();
            
            // Role ids come from the scoped user roles found above and are matched with a single
            // IN query instead of one load per role.
            var allUserRoles = executor.Query<UserRole>().Where("Id", ArraySqlOperand.In, scopedUserRolesWhereTeamIsAssigned.Select(sur => sur.UserRoleId)).ToList();

            //let's loop over the roles assigned to the team and check if the admin system permission is granted
            // then we check if the current user has the permission
            if (allUserRoles.Any(r => r.GrantedSystemPermissions.Contains(Permission.AdministerSystem)))
                return principal.GetRootPrincipal().LimitToSinglePartition(SystemPartition.Instance).HasPermission(Permission.AdministerSystem);
            
            return RestrictionResult.Allow();
        }
    }
    
    public class TenantRestriction : DocumentRestrictions<Tenant>
    {
        public TenantRestriction()
        {
            Add<TenantedProjectPermissionProtectionRestriction>();
            // A tenant is its own tenant scope, so tenant-scoped permissions are matched against
            // the tenant's Id.
            AddTenantScopeProperty(m => m.Id);
            // The create slot is Permission.None here. CreateTenantRestriction below puts
            // TenantCreate in that slot.
            AddScopedRestriction(Permission.TenantView, Permission.TenantEdit, Permission.None, Permission.TenantDelete);
        }
    }
    
    public class CreateTenantRestriction : DocumentRestrictions<Tenant>
    {
        public CreateTenantRestriction()
        {
            AddScopedRestriction(Permission.None, Permission.None, Permission.TenantCreate, Permission.None);
            Add<CreateTenantedProjectPermissionProtectionRestriction>();
        }
    }
    
    public class CreateTenantedProjectPermissionProtectionRestriction : Restriction<Tenant>
    {
        public override RestrictionResult CanCreate(Tenant model, ISinglePartitionPrincipal principal,
            IOctopusQueryExecutor queryExecutor)
        {
            // Per the comment below, this query yields only the environments the caller may view.
            // All rows are loaded into memory and reduced to their Ids.
            var allEnvironmentIds = queryExecutor.TableQuery<DeploymentEnvironment>().ToList().Select(x => x.Id)
                .ToList();

            // Find if there are any environment ids that the user doesn't have view permissions for
            var unviewableEnvironmentIds = model.ProjectEnvironments.SelectMany(x => x.Value).Except(allEnvironmentIds)
                .ToList();
            // For example, a tenant linking one project to env-1 and env-9 while only env-1 is
            // visible is vetoed, and env-9 is named in the message.
            if (unviewableEnvironmentIds.Any())
            {
                // Found some so veto it.
                return RestrictionResult.Veto(
                    $"You are attempting to add environments that you do not have permission to view ({unviewableEnvironmentIds.ReadableJoin("and")}).");
            }

            // Everything is in order, carry on
            return base.CanCreate(model, principal, queryExecutor);
        }
    }
    
    public class TenantedProjectPermissionProtectionRestriction : Restriction<Tenant>
    {
        /// <summary>
        /// Holds snapshots of each tenant's project environments, taken before modification, keyed
        /// so CanUpdate can fetch them by tenant Id.
        /// </summary>
        private readonly RestrictionDataModificationStore<Tenant, Dictionary<string, ReferenceCollection>, ProjectEnvironmentsGetter> dataModificationStore;
        private readonly IFullTableCache cache;
        /// <summary>
        /// Filled on the first changed project and then reused for the rest of this instance's
        /// life, so later checks do not query the cache again.
        /// </summary>
        private List<string> envIdsVisibleToUser;

        public TenantedProjectPermissionProtectionRestriction(RestrictionDataModificationStore<Tenant, Dictionary<string, ReferenceCollection>, ProjectEnvironmentsGetter> dataModificationStore, IFullTableCache cache)
        {
            this.dataModificationStore = dataModificationStore;
            this.cache = cache;
        }

        public override void CaptureUnmodifiedData(Tenant model)
        {
            // Must run before the model is modified. Otherwise CanUpdate would compare the new
            // links against themselves and find no change.
            dataModificationStore.KeepUnmodifiedDataFor(model);
        }

        public override RestrictionResult CanUpdate(Tenant model, ISinglePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            var unmodifiedProjectEnvironment = dataModificationStore.GetUnmodifiedDataFor(model.Id, queryExecutor);
                        
            // Compare with current to find out the differences
            foreach (var item in model.ProjectEnvironments)
            {
                var projectId = item.Key;
                var currentEnvironmentIds = item.Value;
                
                // Only projects present in both the old and new maps are compared. A project that
                // appears only in the new map is not examined by this loop.
                if (unmodifiedProjectEnvironment.ContainsKey(projectId))
                {
                    // We are modifying an existing project connection
                    var oldEnvIds = unmodifiedProjectEnvironment[projectId];

                    // An empty environment list is checked as well, so replacing a project's
                    // environments with none is still subject to the removal check.
                    if (!new HashSet<string>(currentEnvironmentIds).SetEquals(oldEnvIds))
                    {
                        // There's been an attempt to change the environments to which a project is connected.
                        // Check that no environments are being added that the user isn't permitted to view.
                        if (envIdsVisibleToUser == null)
                            envIdsVisibleToUser = cache.ForReadingOnly.Get<DeploymentEnvironment>(queryExecutor).Select(x => x.Id).ToList();
                        // For example, with old {env-1, env-2} and new {env-1, env-3}, env-3 is
                        // the only addition, and it is vetoed if the user cannot view it.
                        var envIdsToAdd = currentEnvironmentIds.Except(oldEnvIds).ToList();
                        if (envIdsToAdd.Any())
                        {
                            var unviewableEnvsBeingAdded = envIdsToAdd.Except(envIdsVisibleToUser).ToList();
                            if (unviewableEnvsBeingAdded.Any())
                                return RestrictionResult.Veto(
                                    $"You are attempting to add environments that you do not have permission to view ({unviewableEnvsBeingAdded.ReadableJoin("and")}).");
                        }

                        // And that they're not attempting to remove any environments that they don't have view permissions for
                        var unviewableEnvsBeingRemoved = oldEnvIds.Except(envIdsVisibleToUser).ToList();
                        // A hidden environment is rejected only if it is dropped. With old {env-1,
                        // env-2}, visible {env-1} and new {env-1}, env-2 is removed and vetoed.
                        // The message lists every hidden old environment, including any that are
                        // kept.
                        if (unviewableEnvsBeingRemoved.Any(x => !currentEnvironmentIds.Contains(x)))
                            return RestrictionResult.Veto(
                                $"You are attempting to remove environments that you do not have permission to view ({unviewableEnvsBeingRemoved.ReadableJoin("and")}).");
                    }
                }
            }

            // Reached when no project's environments changed or every change passed, leaving the
            // decision to the base restriction.
            return base.CanUpdate(model, principal, queryExecutor);
        }
    }
    
    /// <summary>
    /// Supplies the snapshot that the data modification store keeps for
    /// TenantedProjectPermissionProtectionRestriction.
    /// </summary>
    public class ProjectEnvironmentsGetter : IRestrictionDataGetter<Tenant, Dictionary<string, ReferenceCollection>>
    {
        public Dictionary<string, ReferenceCollection> FetchData(Tenant model)
        {
            // The dictionary and each environment list are copied so the unmodified state is a
            // separate collection from the model's own.
            return model.ProjectEnvironments.ToDictionary(pe => pe.Key, pe => new ReferenceCollection(pe.Value));
        }
    }
    
    public class TenantVariableRestriction : DocumentRestrictions<TenantVariable>
    {
        public TenantVariableRestriction()
        {
            // A tenant variable is scoped three ways: its OwnerId is treated as the project, plus
            // its EnvironmentId and its TenantId.
            AddProjectScopeProperty(m => m.OwnerId);
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddTenantScopeProperty(m => m.TenantId);
            Add<VariableLegacyRestrictions.NoRestrictionForTenantVariable>();
        }
    }
}
