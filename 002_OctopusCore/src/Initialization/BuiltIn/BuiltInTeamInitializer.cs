/*
 * Seeds and reconciles the built-in user roles and default teams in the relational store, all
 * inside one read-committed transaction. GetAllBuiltinRoles builds the fixed role catalogue.
 * EnsureBuiltInRolesExist loads any stored roles that clash with it by name or id and hands each
 * entry to EnsureRoleExists, which renames clashing custom roles, inserts missing ones and
 * resynchronizes a few privileged ones. The administrators and managers teams are then created or
 * given their scoped role, followed by the Everyone team, with GetUniqueTeamName picking a free
 * display name for any new team. The transaction is committed only after every step has finished.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Teams;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Initialization.BuiltIn;

/// <summary>
/// Runs as a relational-store initializer whose only state is the logger, so all data moves through
/// the transaction handed from one private step to the next.
/// </summary>
public class BuiltInTeamInitializer : IInitializeRelationalStore
{
    private readonly ILogger logger;

    public BuiltInTeamInitializer(ILogger logger)
    {
        this.logger = logger;
    }

    public async ValueTask Initialize(IRawRelationalStore store, CancellationToken cancellationToken)
    {
        // CommitAsync is the last call, so an exception from any step leaves all of this work
        // uncommitted when the using declaration disposes the transaction.
        using var transaction = await store.BeginTransactionAsync(nameof(BuiltInTeamInitializer), cancellationToken, IsolationLevel.ReadCommitted);
        
        // Roles come first because the team steps insert scoped user roles that point at
        // SystemAdministratorRole and SystemManagerRole by id, and those role rows may themselves
        // be inserted earlier in this same transaction.
        await EnsureBuiltInRolesExist(transaction, cancellationToken);
        // Each tuple pairs the user role granted to the team with the fixed id used for the
        // scoped-role row if one has to be inserted.
        await EnsureTeamExists(transaction, Team.OctopusAdministratorsTeamId, "Octopus Administrators",
            (UserRole.SystemAdministratorRole, ScopedUserRole.OctopusAdministratorsSystem), cancellationToken);
        await EnsureTeamExists(transaction, Team.OctopusManagersTeamId, "Octopus Managers",
            (UserRole.SystemManagerRole, ScopedUserRole.OctopusManagersSystem), cancellationToken);
        // The Everyone team gets no scoped role here; it is only created when absent.
        await EnsureEveryoneTeamExists(transaction, cancellationToken);

        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Builds a fresh array of twenty role definitions on each call, and needs no instance or store
    /// because it is static. The order of the returned array, not the order of declaration, is the
    /// order in which EnsureBuiltInRolesExist processes the roles. A change to a permission list
    /// here reaches an existing database only for roles whose stored id is one of the three
    /// constants checked in EnsureRoleExists; every other role is written only when it is first
    /// inserted.
    /// </summary>
    public static BuiltInRole[] GetAllBuiltinRoles()
    {
        // Base of the project role chain: the contributor and initiator roles name it as their
        // second constructor argument. It also gets TeamView, UserView and UserRoleView as system
        // permissions through AddSystemPermissions, whose return value is what the variable holds.
        var projectViewers = new BuiltInRole("Project viewer", null,
                Permission.ReleaseView,
                Permission.ProjectView,
                Permission.DeploymentView,
                Permission.ProcessView,
                Permission.FeedView,
                Permission.ActionTemplateView,
                Permission.EnvironmentView,
                Permission.ArtifactView,
                Permission.EventView,
                Permission.ProjectGroupView,
                Permission.LibraryVariableSetView,
                Permission.TeamView,
                Permission.TaskView,
                Permission.InterruptionView,
                Permission.LifecycleView,
                Permission.MachinePolicyView,
                Permission.TenantView,
                Permission.AccountView,
                Permission.TriggerView,
                Permission.CertificateView,
                Permission.RunbookView,
                Permission.RunbookRunView,
                Permission.InsightsReportView,
                Permission.TargetTagView)
            {
                Description = "Project viewers have read-only access to a project. They can see a project in their dashboard," +
                              " view releases, deployments, runbooks, runbook snapshots and tenants." +
                              " Restrict this role by project to limit it to a subset of projects, and restrict it by environment" +
                              " to limit which environments they can view deployments to."
            }
            .AddSystemPermissions(Permission.TeamView, Permission.UserView, Permission.UserRoleView);

        // Names projectViewers as its base, and its description promises all viewer permissions
        // plus these edit rights; it still lacks ReleaseCreate, DeploymentCreate and
        // RunbookRunCreate.
        var projectContributor = new BuiltInRole("Project contributor", projectViewers, Permission.ArtifactCreate,
                Permission.ActionTemplateView,
                Permission.ActionTemplateCreate,
                Permission.ActionTemplateEdit,
                Permission.ActionTemplateDelete,
                Permission.ProcessEdit,
                Permission.ProjectEdit,
                Permission.FeedView,
                Permission.LibraryVariableSetCreate,
                Permission.LibraryVariableSetEdit,
                Permission.LibraryVariableSetDelete,
                Permission.TaskCreate,
                Permission.InterruptionViewSubmitResponsible,
                Permission.MachineView,
                Permission.DefectReport,
                Permission.DefectResolve,
                Permission.VariableView,
                Permission.VariableEdit,
                Permission.TriggerCreate,
                Permission.TriggerDelete,
                Permission.TriggerEdit,
                Permission.RunbookView,
                Permission.RunbookEdit,
                Permission.GitCredentialView,
                Permission.InsightsReportEdit,
                Permission.TargetTagView,
                Permission.TargetTagAdminister,
                Permission.FeatureToggleEdit)
            {
                Description =
                    "All project viewer permissions, plus: editing and viewing variables, editing the deployment steps and editing runbooks." +
                    " Project contributors can't create or deploy releases or execute runbooks."
            };

        // Lead and deployer both name projectContributor rather than each other, so creating
        // releases and deploying them stay in separate roles and a user needs both roles to do
        // both.
        var projectLead = new BuiltInRole("Project lead", projectContributor, Permission.ReleaseCreate,
                Permission.ReleaseEdit,
                Permission.ReleaseDelete,
                Permission.ArtifactEdit,
                Permission.ArtifactDelete)
            {
                Description = "All project contributor permissions, plus: creating releases, but not deploying them, " +
                              "creating runbook snapshots but not executing them."
            };

        // Adds DeploymentCreate, TaskCancel and RunbookRunCreate but no ReleaseCreate, which keeps
        // the split with the lead role.
        var projectDeployer = new BuiltInRole("Project deployer", projectContributor, Permission.DeploymentCreate,
                Permission.InterruptionSubmit,
                Permission.TaskCancel,
                Permission.RunbookRunCreate)
            {
                Description = "All project contributor permissions, plus: deploying releases, but not creating them, " +
                              "executing runbooks but not creating runbook snapshots."
            };

        // Branches from projectViewers, not projectContributor, so it gains project creation and
        // deletion without a contributor's variable, process or runbook editing rights.
        var projectInitiator = new BuiltInRole("Project initiator", projectViewers, Permission.ProjectCreate,
                Permission.ProjectEdit,
                Permission.ProjectDelete,
                Permission.DefectReport,
                Permission.DefectResolve,
                Permission.GitCredentialView,
                Permission.InsightsReportCreate,
                Permission.InsightsReportEdit,
                Permission.InsightsReportDelete)
            {
                Description = "All project viewer permissions, plus: create new projects."
            };

        // Standalone, with null as its second argument; it can view variables and start runbook
        // runs but edits nothing, and runbookProducer below names it as its base.
        var runbookConsumer = new BuiltInRole("Runbook consumer", null,
                Permission.ProjectView,
                Permission.ActionTemplateView,
                Permission.VariableView,
                Permission.EnvironmentView,
                Permission.ArtifactView,
                Permission.EventView,
                Permission.ProjectGroupView,
                Permission.LibraryVariableSetView,
                Permission.TeamView,
                Permission.FeedView,
                Permission.TaskView,
                Permission.InterruptionView,
                Permission.MachinePolicyView,
                Permission.TenantView,
                Permission.TriggerView,
                Permission.CertificateView,
                Permission.MachineView,
                Permission.RunbookView,
                Permission.RunbookRunView,
                Permission.RunbookRunCreate,
                Permission.TargetTagView)
            {
                Description = "Runbook consumers can view and execute runbooks."
            };

        // Builds on runbookConsumer, adding editing of projects, runbooks, variables, triggers and
        // artifacts plus RunbookRunDelete.
        var runbookProducer = new BuiltInRole("Runbook producer", runbookConsumer,
                Permission.ProjectCreate,
                Permission.ProjectEdit,
                Permission.ProjectDelete,
                Permission.LifecycleView,
                Permission.ActionTemplateView,
                Permission.ActionTemplateCreate,
                Permission.ActionTemplateEdit,
                Permission.ActionTemplateDelete,
                Permission.LibraryVariableSetCreate,
                Permission.LibraryVariableSetEdit,
                Permission.LibraryVariableSetDelete,
                Permission.TaskCreate,
                Permission.TaskCancel,
                Permission.InterruptionViewSubmitResponsible,
                Permission.VariableView,
                Permission.VariableEdit,
                Permission.TriggerCreate,
                Permission.TriggerDelete,
                Permission.TriggerEdit,
                Permission.RunbookEdit,
                Permission.RunbookRunDelete,
                Permission.ArtifactCreate,
                Permission.ArtifactEdit,
                Permission.ArtifactDelete,
                Permission.InterruptionSubmit)
            {
                Description = "Runbook producers can edit and execute runbooks."
            };

        // Read-only infrastructure role that environmentManagers builds on; TeamView is granted
        // again at system level through AddSystemPermissions.
        var environmentViewers = new BuiltInRole("Environment viewer", null,
                Permission.EnvironmentView,
                Permission.MachineView,
                Permission.TaskView,
                Permission.TeamView,
                Permission.AccountView,
                Permission.MachinePolicyView,
                Permission.CertificateView,
                Permission.ProxyView,
                Permission.WorkerView,
                Permission.TargetTagView)
            {
                Description =
                    "Environment viewers can view environments, machines, workers, proxies and accounts, but not edit them."
            }
            .AddSystemPermissions(Permission.TeamView);

        // Adds create, edit and delete for environments, machines, accounts, proxies and machine
        // policies, while for workers only WorkerEdit is added.
        var environmentManagers = new BuiltInRole("Environment manager", environmentViewers,
                Permission.EnvironmentCreate,
                Permission.EnvironmentEdit,
                Permission.EnvironmentDelete,
                Permission.MachineCreate,
                Permission.MachineEdit,
                Permission.MachineDelete,
                Permission.TaskCreate,
                Permission.TaskCancel,
                Permission.AccountCreate,
                Permission.AccountEdit,
                Permission.AccountDelete,
                Permission.ProxyCreate,
                Permission.ProxyEdit,
                Permission.ProxyDelete,
                Permission.MachinePolicyCreate,
                Permission.MachinePolicyEdit,
                Permission.MachinePolicyDelete,
                Permission.WorkerEdit,
                Permission.TargetTagAdminister)
            {
                Description = "Environment managers can view and edit infrastructure, including environments, machines, workers, proxies and accounts."
            };

        // From here down to the build server, each role has null as its second argument and
        // carries only the permissions listed in its own call; this one includes
        // CertificateExportPrivateKey.
        var certificateManager = new BuiltInRole("Certificate manager", null,
                Permission.CertificateView,
                Permission.CertificateCreate,
                Permission.CertificateEdit,
                Permission.CertificateDelete,
                Permission.CertificateExportPrivateKey,
                Permission.EnvironmentView,
                Permission.TenantView)
            {
                Description = "Certificate managers can edit certificates and export private-keys"
            };

        // Held in the variable feedManager but named "Package publisher"; the name string, not the
        // variable, is what EnsureRoleExists matches against stored roles.
        var feedManager = new BuiltInRole("Package publisher", null,
                Permission.BuiltInFeedAdminister,
                Permission.BuiltInFeedDownload,
                Permission.BuiltInFeedPush,
                Permission.FeedView,
                Permission.BuildInformationPush,
                Permission.BuildInformationAdminister)
            {
                Description = "Built-in feed push."
            };

        var tenantManager = new BuiltInRole("Tenant manager", null,
                Permission.TenantCreate,
                Permission.TenantEdit,
                Permission.TenantDelete,
                Permission.TenantView)
            {
                Description = "Tenant managers can edit tenants and their tags."
            };

        // Has ReleaseCreate and RunbookEdit, matching its description of releases and runbook
        // snapshots, but no DeploymentCreate.
        var releaseCreator = new BuiltInRole("Release creator", null,
                Permission.EnvironmentView,
                Permission.FeedView,
                Permission.ProcessView,
                Permission.ProjectView,
                Permission.ReleaseCreate,
                Permission.ReleaseView,
                Permission.RunbookView,
                Permission.RunbookEdit,
                Permission.InsightsReportView,
                Permission.TargetTagView)
        {
            Description = "Release creators can create new releases and runbook snapshots."
        };

        // Mirrors the release creator split: DeploymentCreate and RunbookRunCreate without
        // ReleaseCreate.
        var deploymentCreator = new BuiltInRole("Deployment creator", null,
                Permission.DeploymentCreate,
                Permission.DeploymentView,
                Permission.EnvironmentView,
                Permission.LifecycleView,
                Permission.ProcessView,
                Permission.ProjectView,
                Permission.ReleaseView,
                Permission.TaskView,
                Permission.TenantView,
                Permission.LibraryVariableSetView,
                Permission.RunbookView,
                Permission.RunbookRunView,
                Permission.RunbookRunCreate,
                Permission.InsightsReportView,
                Permission.TargetTagView)
            {
                Description = "Deployment creators can create new deployments and runbook runs."
            };

        var insightsManager = new BuiltInRole("Insights Report Manager", null,
            Permission.InsightsReportCreate,
            Permission.InsightsReportView,
            Permission.InsightsReportDelete,
            Permission.InsightsReportEdit,
            Permission.EnvironmentView,
            Permission.ProcessView,
            Permission.ProjectGroupView,
            Permission.ProjectView,
            Permission.TenantView,
            Permission.TargetTagView)
        {
            Description = "Insights report managers can view, edit, create, and delete Insights reports."
        };

        // Combines package publishing, release creation and deployment creation in one role, and
        // is the only role here that lists TaskPrioritize explicitly.
        var buildServer = new BuiltInRole("Build server", null,
                Permission.BuiltInFeedAdminister,
                Permission.BuiltInFeedDownload,
                Permission.BuiltInFeedPush,
                Permission.DeploymentCreate,
                Permission.DeploymentView,
                Permission.EnvironmentView,
                Permission.FeedView,
                Permission.LibraryVariableSetView,
                Permission.LifecycleView,
                Permission.BuildInformationPush,
                Permission.BuildInformationAdminister,
                Permission.ProcessView,
                Permission.ProjectView,
                Permission.ReleaseCreate,
                Permission.ReleaseView,
                Permission.TaskView,
                Permission.TenantView,
                Permission.RunbookView,
                Permission.RunbookEdit,
                Permission.RunbookRunView,
                Permission.RunbookRunCreate,
                Permission.InsightsReportView,
                Permission.TargetTagView,
                Permission.TaskPrioritize)
            {
                Description = "Build servers can publish packages, and create releases, deployments, runbook snapshots and runbook runs."
            };

        // Grants every Permission enum value for which AppliesAtSystemLevelOnly returns false,
        // worked out from the enum at call time, so a new enum value lands in this role
        // automatically unless it is marked system-only. The system grants added afterwards are
        // the only system-level permissions it holds.
        var spaceManager = new BuiltInRole("Space manager", null, Enum.GetValues(typeof(Permission))
                    .Cast<Permission>()
                    .Where(p => !p.AppliesAtSystemLevelOnly())
                    .ToArray())
            {
                Description = "Space managers can do everything within the context of the space they own."
            }
            .AddSystemPermissions(Permission.TeamView, Permission.UserView, Permission.UserRoleView, Permission.DeploymentFreezeAdminister);
        
        // Built from just a name and null, so it has no space permissions; its system list matches
        // systemAdministrator's except that AdministerSystem is left out.
        var systemManager = new BuiltInRole("System manager", null)
        {
            Description = "System managers can do everything at the system level except certain system-level functions reserved for system administrators."
        }.AddSystemPermissions(Permission.ConfigureServer,
            Permission.EventView,
            Permission.TeamCreate,
            Permission.TeamView,
            Permission.TeamEdit,
            Permission.TeamDelete,
            Permission.TaskView,
            Permission.TaskCreate,
            Permission.TaskCancel,
            Permission.TaskEdit,
            Permission.SpaceView,
            Permission.SpaceEdit,
            Permission.SpaceCreate,
            Permission.SpaceDelete,
            Permission.UserView,
            Permission.UserInvite,
            Permission.UserRoleView,
            Permission.UserRoleEdit,
            Permission.UserEdit,
            Permission.TelemetryView,
            Permission.EventRetentionView,
            Permission.EventRetentionDelete,
            Permission.DeploymentFreezeAdminister,
            Permission.PlatformHubEdit,
            Permission.PlatformHubView);

        // Same system list as the system manager plus AdministerSystem, and likewise no space
        // permissions.
        var systemAdministrator = new BuiltInRole("System administrator", null)
        {
            Description = "System administrators can do everything at the system level."
        }.AddSystemPermissions(Permission.AdministerSystem,
            Permission.ConfigureServer,
            Permission.EventView,
            Permission.TeamCreate,
            Permission.TeamView,
            Permission.TeamEdit,
            Permission.TeamDelete,
            Permission.TaskView,
            Permission.TaskCreate,
            Permission.TaskCancel,
            Permission.TaskEdit,
            Permission.SpaceView,
            Permission.SpaceEdit,
            Permission.SpaceCreate,
            Permission.SpaceDelete,
            Permission.UserView,
            Permission.UserInvite,
            Permission.UserRoleView,
            Permission.UserRoleEdit,
            Permission.UserEdit,
            Permission.TelemetryView,
            Permission.EventRetentionView,
            Permission.EventRetentionDelete,
            Permission.DeploymentFreezeAdminister,
            Permission.PlatformHubEdit,
            Permission.PlatformHubView);

        // Standalone role whose only write permission is FeatureToggleEdit; the rest are views it
        // needs to reach projects.
        var featureToggleEditor = new BuiltInRole("Feature toggle editor", null,
                Permission.ProjectView,
                Permission.ProjectGroupView,
                Permission.ProcessView,
                Permission.EnvironmentView,
                Permission.TenantView,
                Permission.FeatureToggleEdit)
            {
                Description = "Feature toggle editors can create and edit feature toggles within projects."
            };

        // A role declared above but left out of this array would never be inserted or synced.
        return new[]
        {
            projectViewers,
            projectContributor,
            projectLead,
            projectDeployer,
            projectInitiator,
            runbookProducer,
            runbookConsumer,
            environmentViewers,
            environmentManagers,
            feedManager,
            tenantManager,
            certificateManager,
            releaseCreator,
            deploymentCreator,
            buildServer,
            systemManager,
            systemAdministrator,
            spaceManager,
            insightsManager,
            featureToggleEditor
        };
    }

    /// <summary>
    /// Issues two queries, one for stored roles whose name equals a built-in name and one for those
    /// whose id equals a built-in id, and keys each result by that field with case-insensitive
    /// comparison. If two stored roles give keys that differ only in case, ToDictionary throws and
    /// nothing is committed. Both dictionaries are filled before any role is touched, so a rename
    /// made for one role does not remove entries seen by later ones.
    /// </summary>
    async Task EnsureBuiltInRolesExist(IRawWriteQueryExecutor transaction, CancellationToken cancellationToken)
    {
        var builtInRoles = GetAllBuiltinRoles();

        var rolesMatchingBuiltinNames = (await transaction.Query<UserRole>()
                .Where(r => builtInRoles.Select(bir => bir.Name).Contains(r.Name))
                .ToListAsync(cancellationToken))
            .ToDictionary(r => r.Name, StringComparer.OrdinalIgnoreCase);

        var rolesMatchingBuiltinIds = (await transaction.Query<UserRole>()
                .Where(r => builtInRoles.Select(bir => bir.Id).Contains(r.Id))
                .ToListAsync(cancellationToken))
            .ToDictionary(r => r.Id, StringComparer.OrdinalIgnoreCase);

        // Roles are handled one at a time in array order, each awaited before the next.
        foreach (var builtInRole in builtInRoles)
            await EnsureRoleExists(transaction, builtInRole, rolesMatchingBuiltinNames, rolesMatchingBuiltinIds, cancellationToken);
    }

    /// <summary>
    /// Reconciles one built-in role in two independent checks, name clash first and id second.
    /// Trace: a stored role "Tenant manager" with another id is renamed and updated; then, if no
    /// stored role has the built-in id, a new row is inserted under the original name. A stored
    /// role matching both name and id passes the first check untouched.
    /// </summary>
    async Task EnsureRoleExists(IRawWriteQueryExecutor transaction,
        BuiltInRole builtInRole,
        IReadOnlyDictionary<string, UserRole> rolesMatchingBuiltinNames,
        IReadOnlyDictionary<string, UserRole> rolesMatchingBuiltinIds,
        CancellationToken cancellationToken)
    {
        //check if any currently existing roles have the same name but different id in the db
        //If one is found, rename it, we need to add the new roles with the new ids as any existing data refers to the ids
        var existingRoleWithDifferentId = rolesMatchingBuiltinNames.GetValueOrDefault(builtInRole.Name);
        if (existingRoleWithDifferentId is not null && existingRoleWithDifferentId.Id != builtInRole.Id )
        {
            // Appends " (custom)" to the stored name, so "Project viewer" becomes "Project viewer
            // (custom)".
            var customRoleName = $"{existingRoleWithDifferentId.Name} (custom)";
            logger.Information(
                "Renaming role '{CustomRoleName}' (Id: {CustomRoleId}) to '{NewRoleName}' as a new built in role with the same name will be added",
                existingRoleWithDifferentId.Name, existingRoleWithDifferentId.Id, customRoleName);

            // Only the name changes; the stored id is kept so data referring to the custom role
            // still resolves to it.
            existingRoleWithDifferentId.ChangeName(customRoleName);
            transaction.Update(existingRoleWithDifferentId);
        }

        //check for an existing role with the same id
        var existingRoleWithSameId = rolesMatchingBuiltinIds.GetValueOrDefault(builtInRole.Id);

        // Every catalogue role that already exists by id is forced to CanBeDeleted false, whatever
        // its id.
        if (existingRoleWithSameId != null)
        {
            // Collects whether any field changed so Update is issued at most once and only when
            // needed.
            var hasChanges = false;
            
            if (existingRoleWithSameId.CanBeDeleted)
            {
                existingRoleWithSameId.ChangeCanBeDeleted(false);
                hasChanges = true;
            }
            
            // don't change names, we want this to be easy to keep in sync with built-in role definitions
            // we also don't want to sync the permissions of custom created roles
            if (existingRoleWithSameId.Id is UserRole.SystemAdministratorRole or UserRole.SystemManagerRole
                or UserRole.SpaceManagerRole)
            {
                // The |= operator on bools does not short-circuit, so all three comparisons run
                // even after the first one reports a change.
                hasChanges |= ChangeSpacePermissionsIfDifferent(existingRoleWithSameId, builtInRole.GrantedSpacePermissions);
                hasChanges |= ChangeSystemPermissionsIfDifferent(existingRoleWithSameId, builtInRole.GrantedSystemPermissions);
                hasChanges |= ChangeDescriptionIfDifferent(existingRoleWithSameId, builtInRole.Description);
            }
            
            if (hasChanges)
                transaction.Update(existingRoleWithSameId);
        }
        else
        {
            // The new row takes its id from builtInRole.Id through ToUserRoleId and copies the
            // catalogue's name, description and both permission sets.
            logger.Information("Creating built-in role {BuiltInRoleName}", builtInRole.Name);
            
            //add the missing builtin role
            var role = new UserRole(builtInRole.Id.ToUserRoleId(),
                builtInRole.Name,
                builtInRole.Description,
                false,
                builtInRole.GrantedSpacePermissions,
                builtInRole.GrantedSystemPermissions);
            
            await transaction.InsertAsync(role, cancellationToken);
        }
    }
    
    /// <summary>
    /// Compares as sets, so order and repeats do not count: stored {ProjectView, ReleaseView}
    /// against [ReleaseView, ProjectView, ProjectView] returns false and writes nothing. Only when
    /// the sets differ is the whole space set replaced.
    /// </summary>
    static bool ChangeSpacePermissionsIfDifferent(UserRole role, IReadOnlyCollection<Permission> permissions)
    {
        if (role.GetSpacePermissions().SetEquals(permissions)) return false;

        role.ChangeSpacePermissions(permissions);
        return true;
    }
    
    /// <summary>
    /// Same rule for system permissions; a role with no system permissions on either side compares
    /// equal and is left alone.
    /// </summary>
    static bool ChangeSystemPermissionsIfDifferent(UserRole role, IReadOnlyCollection<Permission> permissions)
    {
        if (role.GetSystemPermissions().SetEquals(permissions)) return false;

        role.ChangeSystemPermissions(permissions);
        return true;
    }
    
    /// <summary>
    /// Static object.Equals accepts null on either side and treats two nulls as equal; otherwise it
    /// compares the string values.
    /// </summary>
    static bool ChangeDescriptionIfDifferent(UserRole role, string description)
    {
        if (Equals(role.Description, description)) return false;

        role.ChangeDescription(description);
        return true;
    }

    /// <summary>
    /// Looks a default team up by its fixed id, so the name plays no part in the lookup. When the
    /// team is missing, it is created under a free name, and a scoped-role row granting the given
    /// user role is inserted before the team row. When it exists, its name is never changed and
    /// only the role grant is repaired.
    /// </summary>
    async Task EnsureTeamExists(IRawWriteQueryExecutor transaction, string teamId, string name,
        (string userRoleId, string scopedUserRoleId) userRoleAndScopedUserRoleIds, CancellationToken cancellationToken)
    {
        var team = await transaction.LoadAsync<Team>(teamId, cancellationToken);

        if (team == null)
        {
            // An unrelated team already named "Octopus Managers" makes the new team "Octopus
            // Managers 1".
            var uniqueName = await GetUniqueTeamName(transaction, name, cancellationToken);

            logger.Information("Creating default team {NewName}", uniqueName);
            // The predicate passed answers false for every candidate slug.
            var teamSlug = SlugGenerator.GenerateSlug(uniqueName, _ => false);

            team = new ConfigurableTeam(null, teamId.ToTeamId(), uniqueName, teamSlug);

            var (userRoleId, scopedUserRoleId) = userRoleAndScopedUserRoleIds;
            await transaction.InsertAsync(new ScopedUserRole(scopedUserRoleId, null, userRoleId, teamId.ToTeamId()), cancellationToken);
            await transaction.InsertAsync(team, cancellationToken);
        }
        else
        {
            // Loads every scoped-role row attached to this team id.
            var scopedRoles = await transaction.Query<ScopedUserRole>().Where(s => s.TeamId == teamId).ToListAsync(cancellationToken);

            logger.Verbose("Ensuring roles are applied to {Name}", name);

            var (userRoleId, scopedUserRoleId) = userRoleAndScopedUserRoleIds;
            // A grant is added only when no row for this team references the user role, and the
            // other fields of existing rows are not inspected. The inserted row reuses the fixed
            // scoped-role id from the tuple.
            if (scopedRoles.All(sur => sur.UserRoleId != userRoleId))
                await transaction.InsertAsync(new ScopedUserRole(scopedUserRoleId, null, userRoleId, teamId.ToTeamId()), cancellationToken);
        }
    }

    /// <summary>
    /// Checks only by Team.EveryoneTeamId; an existing team is left exactly as stored, and a
    /// missing one gets a free name starting from "Everyone" and no scoped role.
    /// </summary>
    async Task EnsureEveryoneTeamExists(IRawWriteQueryExecutor transaction, CancellationToken cancellationToken)
    {
        var everyone = await transaction.LoadAsync<Team>(Team.EveryoneTeamId, cancellationToken);
        if (everyone != null)
            return;

        var name = await GetUniqueTeamName(transaction, "Everyone", cancellationToken);

        logger.Information("Creating default team {NewName}", name);
        var slug = SlugGenerator.GenerateSlug(name, _ => false);

        await transaction.InsertAsync(new EveryoneTeam(name, slug), cancellationToken);
    }

    /// <summary>
    /// Tries the base name, then appends a counter to the original base each time: "Everyone",
    /// "Everyone 1", "Everyone 2", never "Everyone 1 2". Each try costs one query, and the loop
    /// ends at the first unused name. SingleOrDefaultAsync throws when more than one team already
    /// has the tried name, which aborts the surrounding transaction.
    /// </summary>
    static async Task<string> GetUniqueTeamName(IRawWriteQueryExecutor transaction, string name,
        CancellationToken cancellationToken)
    {
        var counter = 1;
        var newName = name;
        // The lambda captures newName, so each pass queries with its current value.
        while (await transaction.Query<Team>().Where(t => t.Name == newName).SingleOrDefaultAsync(cancellationToken) != null)
        {
            newName = $"{name} {counter}";
            counter++;
        }

        return newName;
    }
}
