/*
 * Decides what happens to documents that point at a document being deleted: block the deletion
 * with a message, delete them along with it, or run an action that edits or deletes them. The
 * constructor builds one DeletionRule per relationship through the Veto, Delete and Special
 * helpers, which all go through AddRule into a list and a dictionary keyed by relationship;
 * GetRule is the only public read path. Special actions receive a query executor and a
 * DeletionContext, load the referencing document, change it, then save or delete it through
 * UpdateWithAuditEntry or DeleteWithAuditEntry, which store an audit event before writing. Veto
 * formatters build user-facing text and sometimes query further documents to name them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Core.Variables;
using Octopus.Shared.Util;

// ReSharper disable SpecifyACultureInStringConversionExplicitly

namespace Octopus.Core.Persistence.Deletion
{
    /// <summary>
    /// Rules are only added during construction; nothing shown here changes them afterwards, so
    /// GetRule only reads the finished set.
    /// </summary>
    public class OctopusModelDeletionRules : IDeletionRules
    {
        /// <summary>
        /// This is a list of all the relationships and the action that will happen when data of
        /// that type is deleted.
        /// </summary>
        readonly List<DeletionRule> AllRules = new List<DeletionRule>();

        /// <summary>
        /// Index over the same DeletionRule instances held in AllRules. AddRule writes both
        /// together, and Dictionary.Add throws on a relationship that is already registered, so
        /// registering a relationship twice fails when the constructor runs.
        /// </summary>
        readonly Dictionary<RelationshipIdentifier, DeletionRule> RulesById =
            new Dictionary<RelationshipIdentifier, DeletionRule>();

        /// <summary>
        /// Used by the deletion infrastructure to determine what to do when
        /// an entity is deleted. When the model changes this class will need to be
        /// updated.
        ///
        /// If you add a relationship, it's required that you explicitly specify what needs to
        /// occur when deleting objects on the ends of that relationship.
        /// </summary>
        public OctopusModelDeletionRules()
        {
            // Delete rules pass no formatter, condition or delegate. The rule records only
            // DeletionAction.ImplicitlyDelete and the explanation text.
            Delete(
                RelationshipIdentifier.ApiKeyToUser,
                "All API keys belonging to a user will be deleted when the user is deleted.");

            // Same implicit-delete shape as above, applied to artifacts owned by a server task.
            Delete(
                RelationshipIdentifier.ServerTaskToArtifact,
                "All artifacts associated with a server task will be deleted when the server task is deleted.");

            // You cannot delete an environment if there are any accounts referencing it. This is
            // because then accounts may not be usable.
            Veto(
                RelationshipIdentifier.AccountToEnvironment,
                "Environments that are referenced by accounts cannot be deleted. You will need to remove the environment from any accounts before deleting this environment.",
                context =>
                    "The environment is currently referenced by the following accounts: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Most veto formatters end with the referencing documents' display names joined by
            // AsTextualList. For example, two accounts named "A" and "B" give "...used on the
            // following accounts: A, B".
            Veto(
                RelationshipIdentifier.AccountToTenant,
                "Tenants in use by accounts cannot be deleted. You will need to remove any accounts using this tenant or remove the tenant from these accounts before deleting this tenant.",
                context =>
                    "The tenant currently has one or more accounts using it. You will need remove any accounts using this tenant or remove the tenant from these accounts before deleting this tenant. The tenant is used on the following accounts: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // A special rule neither blocks nor cascades. It edits the referencing document in
            // place; here the deleted environment id is dropped from a dashboard configuration,
            // which is kept.
            Special(
                RelationshipIdentifier.DashboardConfigurationToEnvironment,
                "The environment will be removed from any dashboard configurations",
                (queryExecutor, context) =>
                {
                    // RemoveFromCollection loads the configuration by ReferencingDocumentId,
                    // removes ReferencedDocumentId from the selected ReferenceCollection and saves
                    // it with a Modified audit event.
                    RemoveFromCollection<DashboardConfiguration>(
                        queryExecutor,
                        context,
                        dc => dc.IncludedEnvironmentIds);
                });

            // Same pattern as the environment rule, but for the configuration's project list.
            Special(
                RelationshipIdentifier.DashboardConfigurationToProject,
                "The project will be removed from any dashboard configurations",
                (queryExecutor, context) =>
                {
                    // The selector picks which ReferenceCollection on the loaded configuration
                    // loses the deleted id.
                    RemoveFromCollection<DashboardConfiguration>(
                        queryExecutor,
                        context,
                        dc => dc.IncludedProjectIds);
                });

            // Same pattern again, for the configuration's tenant list.
            Special(
                RelationshipIdentifier.DashboardConfigurationToTenant,
                "The tenant will be removed from any dashboard configurations",
                (queryExecutor, context) =>
                {
                    // The owning document is always saved afterwards, even if the collection did
                    // not contain the id.
                    RemoveFromCollection<DashboardConfiguration>(
                        queryExecutor,
                        context,
                        dc => dc.IncludedTenantIds);
                });

            // Every deployment is time and data bound, so when an environment
            // gets deleted, so must any deployments.
            Delete(
                RelationshipIdentifier.DeploymentToEnvironment,
                "All deployments to a given environment are deleted when the environment is deleted.");

            // Deployments cascade from their project as well as from environment and release, so
            // any one of those deletions removes them.
            Delete(
                RelationshipIdentifier.DeploymentToProject,
                "All deployments for a project are deleted when the project is deleted.");

            // Triggers have no meaning without their project, so they are removed with it rather
            // than vetoing the project deletion.
            Delete(
                RelationshipIdentifier.ProjectTriggerToProject,
                "All project triggers for a project are deleted when the project is deleted.");

            // Every deployment for a release must be deleted when the release
            // is deleted
            Delete(
                RelationshipIdentifier.DeploymentToRelease,
                "All deployments for a release are deleted when the release is deleted.");

            // Deleting a deployment removes the associated task, which will
            // remove the task output. The deployment task has no meaning without its context.
            Delete(
                RelationshipIdentifier.DeploymentToTask,
                "The deployment task is deleted when the deployment is deleted.");

            // Tenant-scoped deployments cascade with the tenant.
            Delete(
                RelationshipIdentifier.DeploymentToTenant,
                "All deployments for a tenant are deleted when the tenant is deleted.");

            // The deployment owns its variable set, so the deletion flows from deployment to
            // variable set.
            Delete(
                RelationshipIdentifier.DeploymentToVariableSet,
                "The manifest variable set for a deployment will be deleted when the deployment is deleted.");

            // Each project has its own deployment process, which is removed with the project.
            Delete(
                RelationshipIdentifier.DeploymentProcessToProject,
                "The deployment process of a project is automatically deleted.");

            // We want to be helpful when an environment is deleted for the user
            // And tell them that they have to remove any step that is scoped to the
            // environment
            Veto(
                RelationshipIdentifier.DeploymentProcessToEnvironment,
                "Deployment process steps and actions that are scoped to an environment will be deleted if the environment is deleted.",
                VetoEnvironmentForScopedDeploymentActions);

            // If there is a step that is scoped to a team that is being deleted, then the user will need to remove that team reference.
            Veto(
                RelationshipIdentifier.DeploymentProcessToTeam,
                "Teams that are responsible for one or more manual deployment steps or as contacts for email steps cannot be deleted. You will need to remove the team from the list of teams responsible for completing any manual step or email notification step.",
                VetoTeamsUsedInDeploymentActions);

            // This message is fixed and names no projects, unlike most of the other vetoes.
            Veto(
                RelationshipIdentifier.DeploymentProcessToAccount,
                "Accounts that are directly referenced by steps in a project cannot be deleted. You will need to select another account in each deployment step for any projects that use this account before deleting this account.",
                context =>
                    "The account is currently used in the deployment steps of one or more projects.");

            // The suffix from DetermineListOfDeploymentProcessesToDelete splits the references
            // into live processes, whose steps must be edited, and frozen snapshots, whose
            // releases must be deleted.
            Veto(
                RelationshipIdentifier.DeploymentProcessToStepTemplate,
                "Steps templates that are used in a deployment process can't be deleted. Remove the steps based on this template and releases that use any of its versions before deleting the template.",
                context =>
                    "The step template is currently used in one or more deployment processes/releases." + DetermineListOfDeploymentProcessesToDelete(context));

            // Interruptions cascade from project, environment and task alike, so deleting any one
            // of the three removes them.
            Delete(
                RelationshipIdentifier.InterruptionToProject,
                "When a project is deleted, any interruptions for the project will also be deleted.");

            Delete(
                RelationshipIdentifier.InterruptionToEnvironment,
                "When an environment is deleted, any interruptions for the environment will also be deleted.");

            Delete(
                RelationshipIdentifier.InterruptionToTask,
                "When a task is deleted, any interruptions for the task will also be deleted.");

            // Lists each project that includes the variable set by its display name.
            Veto(
                RelationshipIdentifier.ProjectToLibraryVariableSet,
                "Library variable sets/script modules included in projects cannot be deleted. You will need to remove this variable set/script module from projects that use it before deleting it.",
                context =>
                    "The variable set/script module is included in the following projects: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Environments that still hold deployment targets are blocked; the message names each
            // target.
            Veto(
                RelationshipIdentifier.DeploymentTargetToEnvironment,
                "Environments that contain deployment targets cannot be deleted. You will need to move any deployment targets in this environment to a new environment, or delete them, before deleting this environment.",
                context =>
                    "The environment currently has one or more deployment targets assigned to it. These must be moved to a different environment or deleted before this environment can be deleted. The environment contains the following deployment targets: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Tenant deletions are blocked while deployment targets reference the tenant.
            Veto(
                RelationshipIdentifier.DeploymentTargetToTenant,
                "Tenants in use by deployment targets cannot be deleted. You will need remove any deployment targets using this tenant or remove the tenant from these deployment targets before deleting this tenant.",
                context =>
                    "The tenant currently has one or more deployment targets using it. You will need remove any deployment targets using this tenant or remove the tenant from these deployment targets before deleting this tenant. The tenant is used on the following deployment targets: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // The three scheduled-trigger vetoes share one message shape: an instruction followed
            // by the trigger names.
            Veto(
                RelationshipIdentifier.ScheduledTriggerToEnvironment,
                "Environments that are being used by a scheduled deployment cannot be deleted. You will need to edit any scheduled deployments that reference this environment, and remove the environment from the list of environments that the scheduled deployment deploys to.",
                context =>
                    "You will need to edit the following scheduled deployment and remove this environment: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(
                RelationshipIdentifier.ScheduledTriggerToChannel,
                "Channels that are being used by a scheduled deployment cannot be deleted. You will need to edit any scheduled deployments that reference this channel, and remove the channel as a deployment condition.",
                context =>
                    "You will need to edit the following scheduled deployment and remove this channel: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(
                RelationshipIdentifier.ScheduledTriggerToTenant,
                "Tenants that are being used by a scheduled deployment cannot be deleted. You will need to edit any scheduled deployments that reference this tenant, and remove the tenant as a deployment context.",
                context =>
                    "You will need to edit the following scheduled deployment and remove this tenant: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Accounts are blocked by deployment targets here and by workers in the next rule.
            // Each rule has its own relationship identifier and message.
            Veto(
                RelationshipIdentifier.DeploymentTargetToAccount,
                "Accounts in use by deployment targets cannot be deleted. You will need to move any deployment targets using this account to a different one, or delete them, before deleting this account.",
                context =>
                    "The account currently has one or more deployment targets using it. These must be moved to a different account or deleted before this account can be deleted. The account is used by the following deployment targets: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(
                RelationshipIdentifier.WorkerToAccount,
                "Accounts in use by workers cannot be deleted. You will need to move any workers using this account to a different one, or delete them, before deleting this account.",
                context =>
                    "The account currently has one or more worker machines using it. These must be moved to a different account or deleted before this account can be deleted. The account is used by the following workers: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // This message is fixed; no project names are listed.
            Veto(
                RelationshipIdentifier.ProjectToProjectGroup,
                "Project groups that contain projects cannot be deleted. You will need to assign any projects in this project group to another project group before deleting the project group.",
                context =>
                    "The project group cannot be deleted as it currently contains one or more projects.");

            // The formatter lists the project groups that name this environment.
            Veto(
                RelationshipIdentifier.ProjectGroupToEnvironment,
                "Environments that are being used by a project group cannot be deleted. You will need to edit any project groups that reference this environment, and remove the environment from the list of environments that the project group can deploy to.",
                context =>
                    "You will need to edit the following project groups and remove this environment from the list of environments, before you can delete this environment. The environment is currently referenced by the following project groups: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Lifecycles block deletion of the retention policies they use.
            Veto(
                RelationshipIdentifier.LifecycleToRetentionPolicy,
                "Retention policies that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this retention policy.",
                context =>
                    "This retention policy cannot be deleted because it is being used by the following lifecycles: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Lifecycles block deletion of the environments they use.
            Veto(
                RelationshipIdentifier.LifecycleToEnvironment,
                "Environments that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this environment.",
                context =>
                    "This environment cannot be deleted because it is being used by the following lifecycles: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Projects and channels (next rule) both block lifecycle deletion, through separate
            // relationships.
            Veto(
                RelationshipIdentifier.ProjectToLifecycle,
                "Lifecycles that are being used by a project cannot be deleted. You will need to edit any projects that use this lifecycle.",
                context =>
                    "This lifecycle cannot be deleted because it is being used by the following projects: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(
                RelationshipIdentifier.ChannelToLifecycle,
                "Lifecycles that are being used by a channel cannot be deleted.  You will need to edit any channels that use this lifecycle.",
                context =>
                    "This lifecycle cannot be deleted because it is being used by the following channels: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Releases cascade with their project.
            Delete(
                RelationshipIdentifier.ReleaseToProject,
                "Any releases for a project will be deleted when the project is deleted.");

            // Channels cascade with their project.
            Delete(
                RelationshipIdentifier.ChannelToProject,
                "All channels for a project are deleted when the project is deleted.");

            // This veto also supplies a condition: true only when the referencing document is a
            // Project whose release creation strategy names this channel. For any other document
            // type the null-conditional yields null and the comparison is false.
            Veto(RelationshipIdentifier.AutomaticReleaseCreationToChannel,
                "Channels that are used by an automatic release creation strategy cannot be remove until the strategy is updated.",
                context => "The project is configured with an automatic release creation (ARC) strategy using this Channel. Update or remove the ARC strategy before deleting this Channel.",
                (channel, doc) => (doc.Document as Project)?.ReleaseCreationStrategy.ChannelId == channel.Id);

            // TeamNamesForScopedUserRoles loads the scoped roles and their teams, so the message
            // names teams rather than role ids.
            Veto(
                RelationshipIdentifier.ScopedUserRoleToProjectGroup,
                "Project groups that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically for this project group.",
                context =>
                    "This project group cannot be deleted because it restricts permissions for the following teams: " +
                    TeamNamesForScopedUserRoles(context));

            // Same team-listing formatter, for environment-scoped roles.
            Veto(
                RelationshipIdentifier.ScopedUserRoleToEnvironment,
                "Environments that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this environment.",
                context =>
                    "This environment cannot be deleted because it restricts permissions for the following teams: " +
                    TeamNamesForScopedUserRoles(context));

            // Same team-listing formatter, for project-scoped roles.
            Veto(
                RelationshipIdentifier.ScopedUserRoleToProject,
                "Projects that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this project.",
                context =>
                    "This project cannot be deleted because it restricts permissions for the following teams: " +
                    TeamNamesForScopedUserRoles(context));

            // Same team-listing formatter, for tenant-scoped roles.
            Veto(
                RelationshipIdentifier.ScopedUserRoleToTenant,
                "Tenants that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this Tenant.",
                context =>
                    "This Tenant cannot be deleted because it restricts permissions for the following teams: " +
                    TeamNamesForScopedUserRoles(context));

            // When either the user role or the team (next rule) is deleted, the whole scoped user
            // role is deleted, not just edited.
            Special(
                RelationshipIdentifier.UserRoleToScopedUserRole,
                "The user role will be removed from any scoped user roles they are linked to.",
                RemoveScopedUserRole);

            // Shares the RemoveScopedUserRole delegate with the rule above.
            Special(
                RelationshipIdentifier.TeamToScopedUserRole,
                "The team will be removed from any scoped user roles they are linked to.",
                RemoveScopedUserRole);

            // RemoveProjectFromTenant keeps the tenant but drops the project from both its project
            // list and its project-to-environment map.
            Special(
                RelationshipIdentifier.TenantToProject,
                "The project will be removed from any tenants they are linked to.",
                RemoveProjectFromTenant);

            // Only the environment id is removed from each project's environment list; the
            // tenant's projects stay attached.
            Special(
                RelationshipIdentifier.TenantToEnvironment,
                "Tenant environment connections will be deleted when an environment is deleted.",
                RemoveEnvironmentFromTenant);

            // Tenant variables scoped to the environment cascade with it.
            Delete(
                RelationshipIdentifier.TenantVariableToEnvironment,
                "Tenant variables scoped to an environment will be deleted when the environment is deleted.");

            // Team membership is edited rather than the team being deleted.
            Special(
                RelationshipIdentifier.TeamToMember,
                "The user will be removed from any teams they are in.",
                (queryExecutor, context) =>
                {
                    // Uses the space-scoped variant, which loads the team with all permissions
                    // across every space partition.
                    RemoveFromSpaceScopedCollection<Team>(
                        queryExecutor,
                        context,
                        team => team.MemberUserIds);
                });

            // If a project is delete delete the variable set that is unique per project.
            Delete(
                RelationshipIdentifier.VariableSetToProject,
                "A variable set will be deleted when its owner is deleted.");

            // Vetoes only when releases still use snapshots;
            // GetReleasesUsingSnapshotsOfLibraryVariableSet searches release JSON for the snapshot
            // ids.
            Veto(
                RelationshipIdentifier.LibraryVariableSetToVariableSetSnaphots,
                "Library variable set can't be deleted when its snapshots are in use.",
                context =>
                    "The variable set/script module can't be deleted because its snapshot(s) are used by the following releases:  " +
                    GetReleasesUsingSnapshotsOfLibraryVariableSet(context));

            // The current variable set cascades with the library variable set.
            Delete(
                RelationshipIdentifier.LibraryVariableSetToCurrentVariableSet,
                "Library variable set will be deleted when all its snapshots are deleted.");

            // ScopeField.Environment selects which scope column RemoveVariableScope strips the
            // deleted id from.
            Special(
                RelationshipIdentifier.VariableSetToEnvironment,
                "Variables will be removed if they are scoped to an environment and the environment is deleted.",
                (queryExecutor, context) => RemoveVariableScope(queryExecutor, context, ScopeField.Environment));

            // Same handling, keyed on ScopeField.Machine for deployment targets.
            Special(
                RelationshipIdentifier.VariableSetToDeploymentTarget,
                "Variables will be removed if they are scoped to a deployment target and the deployment target is deleted.",
                (queryExecutor, context) => RemoveVariableScope(queryExecutor, context, ScopeField.Machine));

            // Fixed message; no variable set names are looked up.
            Veto(RelationshipIdentifier.VariableSetToAccount,
                "Accounts can not be deleted when a variable references the account.",
                context =>
                    "This account cannot be deleted as it is currently referenced by a variable. Please refer to account usage for more detail."
            );

            // Fixed message; no tenant names are looked up.
            Veto(RelationshipIdentifier.TenantVariableToAccount,
                "Accounts can not be deleted when a tenant variable references the account.",
                context =>
                    "This account cannot be deleted as it is being referenced as a variable by a tenant. Please refer to account usage for more detail."
            );

            // Only the first five release names are listed, so a channel with many releases still
            // gives a short message.
            Veto(
                RelationshipIdentifier.ReleaseToChannel,
                "Channels with releases cannot be deleted. You will need to delete the releases.",
                context => "This channel has releases including: " +
                           AsTextualList(context.ReferencedDocuments.Take(5).Select(x => x.DocumentName)));

            // Channel-scoped actions lose the channel, and actions left with no channel are
            // removed.
            Special(
                RelationshipIdentifier.DeploymentProcessToChannel,
                "Deployment process steps and actions that are scoped to a channel will be deleted if the channel is deleted.",
                RemoveChannelFromDeploymentActions);

            // Projects cloned from the deleted project lose the ClonedFromProjectId link but are
            // kept.
            Special(
                RelationshipIdentifier.ClonedProjectToProject,
                "Projects that were cloned from this project will have their reference set to null if the original project is deleted.",
                RemoveClonedProjectIdsFromReferencingProjects);

            // ReverseDeleteCascade deletes the snapshot only if no other release's
            // ProjectVariableSetSnapshotId column still holds its id.
            Special(
                RelationshipIdentifier.ReleaseToProjectVariableSetSnapshot,
                "Project variable set snapshot will be removed if it's referenced by no other release",
                (queryExecutor, context) => ReverseDeleteCascade<Release, VariableSet>(queryExecutor, context,
                    "ProjectVariableSetSnapshotId")
            );

            // Library snapshots are checked through the RelatedDocument table rather than a
            // column, because a release can reference several.
            Special(
                RelationshipIdentifier.ReleaseToLibraryVariableSetSnapshots,
                "Library variable set snapshot will be removed if it's referenced by no other release",
                DeleteLibraryVariableSnaphotsIfNotUsed
            );

            // Same reverse cascade as the variable set snapshot, keyed on
            // ProjectDeploymentProcessSnapshotId.
            Special(
                RelationshipIdentifier.ReleaseToDeploymentProcess,
                "Deployment processes will be removed if they are referenced by no other release",
                (queryExecutor, context) => ReverseDeleteCascade<Release, DeploymentProcess>(queryExecutor, context,
                    "ProjectDeploymentProcessSnapshotId"));
            
            // Same scope stripping as for environments, using ScopeField.Channel.
            Special(
                RelationshipIdentifier.VariableSetToChannel,
                "Variables will be removed if they are scoped to a channel and the channel is deleted.",
                (queryExecutor, context) => RemoveVariableScope(queryExecutor, context, ScopeField.Channel));

            // The three override rules each remove only the overrides matching the deleted
            // environment, release or tenant.
            Special(
                RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToEnvironment,
                "Project auto-deploy-release-overrides that are scoped to an environment will be deleted if the environment is deleted.",
                RemoveEnvironmentFromProjectAutoDeployReleaseOverrides);

            // Removes the auto-deploy overrides that name the deleted release.
            Special(
                RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToRelease,
                "Project auto-deploy-release-overrides that are scoped to an release will be deleted if the release is deleted.",
                RemoveReleaseFromProjectAutoDeployReleaseOverrides);

            // Removes the auto-deploy overrides that name the deleted tenant.
            Special(
                RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToTenant,
                "Project auto-deploy-release-overrides that are scoped to an tenant will be deleted if the tenant is deleted.",
                RemoveTenantFromProjectAutoDeployReleaseOverrides);

            // RemoveEnvironmentFromProjectTrigger deletes the trigger when its machine filter is
            // left with no environments.
            Special(
                RelationshipIdentifier.ProjectTriggerToEnvironment,
                "Project triggers that are scoped to an environment will be deleted or have the environment removed when the environment is deleted.",
                RemoveEnvironmentFromProjectTrigger);

            // Names come from casting each referencing document to Certificate, not from
            // DocumentName; a document of another type would fail the cast.
            Veto(RelationshipIdentifier.CertificateToEnvironment,
                "Environments cannot be deleted while there are certificates scoped to them.",
                context =>
                    "You will need to edit the following certificates and remove this environment from their environments list: " +
                    AsTextualList(context.ReferencedDocuments.Select(doc => ((Certificate) doc.Document).Name))
            );

            // Same cast to Certificate as the environment rule above.
            Veto(RelationshipIdentifier.CertificateToTenant,
                "Tenants cannot be deleted while there are certificates scoped to them.",
                context =>
                    "You will need to edit the following certificates and remove this tenant from their tenants list: " +
                    AsTextualList(context.ReferencedDocuments.Select(doc => ((Certificate) doc.Document).Name))
            );
            // VetoVariableReference turns variable set owner ids into project or library variable
            // set names before the message lambda joins them.
            Veto(RelationshipIdentifier.VariableSetToCertificate,
                "Certificates cannot be deleted while they are the value of variables.",
                context => VetoVariableReference(context,
                    owners =>
                        "This certificate cannot be deleted as it is the value of variables in the following projects/library variable sets: " +
                        AsTextualList(owners))
            );

            // Tenant variables carry only a TenantId, so the tenants are loaded to print their
            // names.
            Veto(RelationshipIdentifier.TenantVariableToCertificate,
                "Certificates cannot be deleted while they are the value of Tenant variables",
                context =>
                {
                    // Caps how many tenant names appear in the message.
                    const int takeNumberToPrint = 5;
                    // Distinct stops a tenant with several certificate variables from being loaded
                    // or listed twice.
                    IEnumerable<string> tenantIds =
                        context.ReferencedDocuments.Select(doc => ((TenantVariable) doc.Document).TenantId)
                            .Distinct();

                    Tenant[] tenants = context.QueryExecutor.Load<Tenant>(tenantIds);

                    // With 7 tenants, the first 5 names are printed followed by " and 2 more.";
                    // with 5 or fewer, the suffix is empty.
                    return $"This certificate cannot be deleted as it the value of variables in the following Tenants: {AsTextualList(tenants.Take(takeNumberToPrint).Select(t => t.Name))}{(tenants.Length > takeNumberToPrint ? $" and {(tenants.Length - takeNumberToPrint)} more." : "")}";
                });

            // worker pools
            Veto(RelationshipIdentifier.WorkerToWorkerPool,
                "WorkerPools that contain workers cannot be deleted. You will need to move any workers in this pool to another pool, or delete them, before deleting this pool.",
                context => "The pool currently has one or more workers assigned to it. These must be moved to a different pool or deleted before this pool can be deleted. The worker pool contains the following workers: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Blocks deleting a pool that deployment targets use as their default worker pool.
            Veto(RelationshipIdentifier.DeploymentTargetToWorkerPool,
                "WorkerPools that are the default pool for a deployment target cannot be deleted. You will need to move any deployment targets using this pool to a different one, or delete them, before deleting this pool.",
                context => "The pool currently has one or more deployment targets using it as a default worker pool. These must be moved to a different pool or deleted before this worker pool can be deleted. The worker pool is used by the following deployment targets: " +
                AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));

            // Fixed message; the worker cannot be deleted while leases tie it to tasks.
            Veto(RelationshipIdentifier.LeasesToWorkers,
                "A Worker can not be deleted if Octopus is using it for a deployment task.",
                context => "The worker machine is being used in one or more deployment tasks. Set the worker to disabled, wait for all tasks using the work to complete and then try again.");

            // VetoWorkerPoolForScopedDeploymentActions names up to five projects and their enabled
            // actions on this pool.
            Veto(RelationshipIdentifier.DeploymentProcessToWorkerPool,
                "Deployment process steps and actions that are scoped to a worker pool will be deleted if the pool is deleted.",
                VetoWorkerPoolForScopedDeploymentActions);

            // Fixed message; deletion waits until no tasks are executing on the node.
            Veto(RelationshipIdentifier.CalvaDorNodeToRunningServerTask,
                "CalvaDor nodes can not be deleted while they are running tasks.",
                context => "Tasks are currently executing on the node. Drain the node to prevent further tasks from running, wait until the current tasks are complete and then delete the node.");

            // Status information cascades with its node.
            Delete(RelationshipIdentifier.CalvaDorNodeToCalvaDorNodeStatus,
                "CalvaDor node status information will be deleted when the node is deleted.");

            // Blocks certificate deletion while deployment targets reference it.
            Veto(RelationshipIdentifier.DeploymentTargetToCertificate,
                "Certificates referenced by deployment targets cannot be deleted.",
                context =>
                    "The certificate is currently referenced by the following deployment targets: " +
                    AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));
        }

        /// <summary>
        /// Finds the releases whose stored JSON text contains the id of any referencing snapshot,
        /// then formats each as "version in project name".
        /// </summary>
        string GetReleasesUsingSnapshotsOfLibraryVariableSet(VetoContext context)
        {
            // Splits the referencing documents into blocks of 500 so that each query carries at
            // most 500 LIKE parameters.
            var releases = context.ReferencedDocuments.BatchWithBlockSize(500)
                            .SelectMany(block =>
                            {
                                var documents = block.ToArray();
                                // Builds one predicate per document. For a block of two this gives
                                // "JSON LIKE @documentId0 OR JSON LIKE @documentId1".
                                var queries = documents.Select((doc, index) => $"JSON LIKE @documentId{index}");
                                var combinedQuery = string.Join(" OR ", queries);

                                var query = context.QueryExecutor.Query<Release>()
                                    .Where(combinedQuery);
                                // Each parameter wraps the id in % wildcards, so a match anywhere
                                // in the release's JSON counts.
                                for (var index = 0; index < documents.Length; index++)
                                    query = query.Parameter($"documentId{index}", $"%{documents[index].DocumentId}%");

                                // The query runs per block; SelectMany then concatenates every
                                // block's releases into one array.
                                return query.ToList();
                            }).ToArray();

            // Loads each distinct owning project once and indexes it by id for the name lookup
            // below.
            var projects = context.QueryExecutor.Load<Project>(releases.Select(r => r.ProjectId).Distinct())
                .ToDictionary(p => p.Id, p => p);
            // The project is found by the release's ProjectId. For example, release 1.2.0 of
            // project "Web" becomes "1.2.0 in Web".
            return AsTextualList(
                releases.Select(r => r.Version + " in " + projects[r.ProjectId].Name));
        }

        /// <summary>
        /// Here ReferencingDocumentId is the snapshot variable set and ReferencedDocumentId is the
        /// document being deleted; the snapshot is removed once nothing else relates to it.
        /// </summary>
        void DeleteLibraryVariableSnaphotsIfNotUsed(IQueryExecutor queryExecutor, DeletionContext context)
        {
            var variableSetId = context.ReferencingDocumentId;
            // Counts RelatedDocument rows pointing at the variable set, excluding the row of the
            // document being deleted. If a snapshot is related to releases R1 (being deleted) and
            // R2, the count is 1 and it is kept; if only R1 relates to it, the count is 0.
            if (queryExecutor.ExecuteScalar<int>("SELECT count(*) FROM RelatedDocument WHERE RelatedDocumentId = @variableSetId AND Id <> @documentBeingDeleted", new CommandParameterValues
                {
                    { "variableSetId", variableSetId },
                    { "documentBeingDeleted", context.ReferencedDocumentId }
                }) == 0)
            {
                // Deleted by id without loading it, so no audit event is stored for this removal.
                queryExecutor.DeleteById<VariableSet>(variableSetId);
            }
        }

        /// <summary>
        /// Builds the advice suffix for the step template veto. Live processes ask for step edits
        /// in the project, and frozen ones ask for deletion of the releases that snapshot them.
        /// </summary>
        string DetermineListOfDeploymentProcessesToDelete(VetoContext context)
        {
            // Only DeploymentProcess documents are considered; other referencing documents are
            // filtered out before the cast.
            var deploymentProcesses = context.ReferencedDocuments.Select(r => r.Document).Where(d => d is DeploymentProcess).Cast<DeploymentProcess>().ToArray();

            var ids = deploymentProcesses.Select(dp => dp.ProjectId).Distinct().ToArray();
            // One query with an IN list fetches every project involved, indexed by id for the
            // lookups in the loop.
            var projects = context.QueryExecutor.Query<Project>().Where("Id", ArraySqlOperand.In, ids).Stream().ToDictionary(p => p.Id, p => p);

            var releasesToDelete = new HashSet<string>();
            var projectsToEditTheirProcesses = new HashSet<string>();

            // Ordering by project id keeps related entries together, but the HashSets below do not
            // preserve insertion order as a guarantee.
            foreach (var deploymentProcess in deploymentProcesses.OrderBy(dp => dp.ProjectId))
            {
                // A frozen process is a release snapshot, so the releases pointing at it through
                // ProjectDeploymentProcessSnapshotId are what must go.
                if (deploymentProcess.IsFrozen)
                {
                    context.QueryExecutor.Query<Release>()
                        .Where("ProjectDeploymentProcessSnapshotId", UnarySqlOperand.Equal, deploymentProcess.Id)
                        .ToList()
                        .ForEach(r => releasesToDelete.Add(r.Version + " in " + projects[deploymentProcess.ProjectId].Name));
                }
                else
                {
                    // A live process needs its steps edited; the HashSet lists each project once
                    // even if it has several processes.
                    projectsToEditTheirProcesses.Add(projects[deploymentProcess.ProjectId].Name);
                }
            }

            // Parts are appended in order. With both sets filled, the result looks like " Delete
            // steps ... projects: A and also delete the following releases: 1.0 in B.".
            var result = string.Empty;

            if (projectsToEditTheirProcesses.Any())
            {
                result += $" Delete steps based on this template in the following projects: {AsTextualList(projectsToEditTheirProcesses)}";
            }

            if (releasesToDelete.Any())
            {
                // The connecting wording depends on whether the project part was written first.
                result += string.IsNullOrEmpty(result)
                    ? $" Delete the following releases: {AsTextualList(releasesToDelete)}"
                    : $" and also delete the following releases: {AsTextualList(releasesToDelete)}";
            }

            // Always ends with a full stop, so with both sets empty the suffix is just ".".
            return $"{result}.";
        }

        /// <summary>
        /// Resolves scoped user role ids to team names for the scoped-role vetoes.
        /// </summary>
        string TeamNamesForScopedUserRoles(VetoContext context)
        {
            // Loads the roles with all permissions, so the current user's rights do not hide any
            // of them from the message.
            var scopedUserRoles = context.QueryExecutor
                .AsUserWithAllPermissions()
                .Load<ScopedUserRole>(context.ReferencedDocuments.Select(r => r.DocumentId));

            // Teams are loaded with the system context included as well as all permissions, so the
            // lookup is not limited to the current space.
            var teams = context.QueryExecutor
                .IncludeSystemContext()
                .AsUserWithAllPermissions()
                .Load<Team>(scopedUserRoles.Select(s => s.TeamId));

            return AsTextualList(teams.Select(t => t.Name));
        }

        /// <summary>
        /// Comma-separated join; an empty sequence gives an empty string, leaving the message
        /// ending at its colon.
        /// </summary>
        static string AsTextualList(IEnumerable<string> values)
        {
            return string.Join(", ", values);
        }

        /// <summary>
        /// Collects the names of the owners of referencing variable sets and hands them to the
        /// caller's message builder.
        /// </summary>
        static string VetoVariableReference(VetoContext context, Func<IEnumerable<string>, string> message)
        {
            var owners = new List<string>();
            // Every referencing document is cast to VariableSet, and owner ids are de-duplicated
            // ignoring case.
            foreach (var ownerId in context.ReferencedDocuments.Select(document =>
                    new {document, variableSet = (VariableSet) document.Document})
                .Select(a => a.variableSet.OwnerId)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The owner is tried first as a Project, then as a LibraryVariableSet; whichever
                // load returns non-null supplies the name.
                INamed variableOwner = context.QueryExecutor.Load<Project>(ownerId) ??
                                       (INamed) context.QueryExecutor.Load<LibraryVariableSet>(ownerId);

                // Throws when the owner is neither a project nor a library variable set, rather
                // than leaving it out of the message.
                if (variableOwner == null)
                    throw new Exception($"Variable set owner '{ownerId}' was an unexpected type");

                owners.Add(variableOwner.Name);
            }

            return message(owners);
        }

        /// <summary>
        /// Deletes a child document once no owning document other than the one being deleted still
        /// holds its id in the named foreign key column.
        /// </summary>
        static void ReverseDeleteCascade<TOwningDocument, TChild>(IQueryExecutor queryExecutor, DeletionContext context,
            string foreignKeyPropertyName)
            where TOwningDocument : class, IDocument
            where TChild : class, // since the Document (base class of child) is a class, the child must also be a class
                IDocument
        {
            // In these rules ReferencingDocumentId is the child, such as a snapshot, and
            // ReferencedDocumentId is the owner being deleted.
            var childBeingDeletedId = context.ReferencingDocumentId;

            // The column name is placed into the SQL text, while both values go in as parameters.
            // For example, if release R1 is deleted and R2 also has ProjectVariableSetSnapshotId =
            // S, the query finds R2 and S is kept.
            var foreignKeyReferenceIsUsedElsewhere = queryExecutor.Query<TOwningDocument>()
                .Where(
                    $"[Id] <> @ownerPrimaryKey AND [{foreignKeyPropertyName}] = @foreignKeyValue")
                .Parameter("ownerPrimaryKey", context.ReferencedDocumentId)
                .Parameter("foreignKeyValue", childBeingDeletedId)
                .Any();

            // Deleting by id stores no audit event, unlike the edits made through
            // UpdateWithAuditEntry.
            if (!foreignKeyReferenceIsUsedElsewhere)
                queryExecutor.DeleteById<TChild>(childBeingDeletedId);
        }


        /// <summary>
        /// Registers a VetoDeletion rule. The formatter produces the detailed message; the optional
        /// condition is passed through as null when omitted.
        /// </summary>
        void Veto(RelationshipIdentifier relationshipIdentifier, string explanation,
            Func<VetoContext, string> formatter,
            Func<IDocument, ReferencingDocument, bool> condition = null)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.VetoDeletion, explanation, formatter,
                condition: condition));
        }

        /// <summary>
        /// Registers an ImplicitlyDelete rule carrying only the explanation.
        /// </summary>
        void Delete(RelationshipIdentifier relationshipIdentifier, string explanation)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.ImplicitlyDelete, explanation));
        }

        /// <summary>
        /// Registers a SpecialAction rule whose delegate receives the executor and the
        /// DeletionContext.
        /// </summary>
        void Special(RelationshipIdentifier relationshipIdentifier, string explanation,
            Action<IOctopusQueryExecutor, DeletionContext> deleteAction)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.SpecialAction, explanation,
                deleteAction: deleteAction));
        }

        /// <summary>
        /// Every registration path ends here, so the list and the dictionary always hold the same
        /// rules.
        /// </summary>
        void AddRule(DeletionRule rule)
        {
            AllRules.Add(rule);
            // Dictionary.Add throws on a duplicate relationship identifier, which stops the
            // constructor.
            RulesById.Add(rule.RelationshipIdentifier, rule);
        }

        /// <summary>
        /// Removes the project's auto-deploy overrides for the deleted environment, saving only if
        /// one matched.
        /// </summary>
        void RemoveEnvironmentFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var project = queryExecutor.Load<Project>(context.ReferencingDocumentId);

            // Works on a copy, then clears and refills the project's collection with what remains.
            var existingOverrides = project.AutoDeployReleaseOverrides.ToList();
            // Without a match the project is left untouched and no audit event is stored.
            if (existingOverrides.Any(x => x.EnvironmentId == context.ReferencedDocumentId))
            {
                existingOverrides.RemoveWhere(x => x.EnvironmentId == context.ReferencedDocumentId);
                project.AutoDeployReleaseOverrides.Clear();
                project.AutoDeployReleaseOverrides.AddRange(existingOverrides);
                UpdateWithAuditEntry(queryExecutor, context, project);
            }
        }

        /// <summary>
        /// Same copy, filter and refill as the environment version, matched on ReleaseId.
        /// </summary>
        void RemoveReleaseFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var project = queryExecutor.Load<Project>(context.ReferencingDocumentId);

            var existingOverrides = project.AutoDeployReleaseOverrides.ToList();
            if (existingOverrides.Any(x => x.ReleaseId == context.ReferencedDocumentId))
            {
                existingOverrides.RemoveWhere(x => x.ReleaseId == context.ReferencedDocumentId);
                project.AutoDeployReleaseOverrides.Clear();
                project.AutoDeployReleaseOverrides.AddRange(existingOverrides);
                UpdateWithAuditEntry(queryExecutor, context, project);
            }
        }

        /// <summary>
        /// Same copy, filter and refill again, matched on TenantId.
        /// </summary>
        void RemoveTenantFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var project = queryExecutor.Load<Project>(context.ReferencingDocumentId);

            var existingOverrides = project.AutoDeployReleaseOverrides.ToList();
            if (existingOverrides.Any(x => x.TenantId == context.ReferencedDocumentId))
            {
                existingOverrides.RemoveWhere(x => x.TenantId == context.ReferencedDocumentId);
                project.AutoDeployReleaseOverrides.Clear();
                project.AutoDeployReleaseOverrides.AddRange(existingOverrides);
                UpdateWithAuditEntry(queryExecutor, context, project);
            }
        }

        /// <summary>
        /// Strips the deleted environment from a trigger's machine filter.
        /// </summary>
        void RemoveEnvironmentFromProjectTrigger(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var projectTrigger = queryExecutor.Load<ProjectTrigger>(context.ReferencingDocumentId);
            // Triggers whose filter is not a MachineFilter are left as they are.
            if (!(projectTrigger.Filter is MachineFilter machineFilter)) return;

            var environmentId = context.ReferencedDocumentId;

            var ids = machineFilter.EnvironmentIds;
            // A trigger that does not name this environment is neither saved nor audited.
            if (!ids.Contains(environmentId)) return;

            ids.Remove(environmentId);

            // Filter [Env-1, Env-2] minus Env-1 leaves Env-2, so the trigger is saved; filter
            // [Env-1] leaves nothing, so the trigger is deleted with a Deleted audit event.
            if (machineFilter.EnvironmentIds.Any())
            {
                UpdateWithAuditEntry(queryExecutor, context, projectTrigger);
            }
            else
            {
                DeleteWithAuditEntry(queryExecutor, context, projectTrigger);
            }
        }

        /// <summary>
        /// Builds the veto message for environment-scoped steps, naming at most five processes.
        /// </summary>
        string VetoEnvironmentForScopedDeploymentActions(VetoContext context)
        {
            // Each entry is the project name followed by that process's enabled actions whose
            // Environments include the deleted id, joined by their string form.
            var processes = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>().Take(5)
                .Select(deploymentProcess =>
                    $"{context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId).Name} ({string.Join(", ", deploymentProcess.AllEnabledActions.Where(a => a.Environments.Contains(context.DeletedDocumentId)))})");

            return "There are currently one or more deployment steps scoped to this environment. These must be removed before this environment can be deleted. The the following projects have steps scoped to this environment: " +
                   AsTextualList(processes);
        }

        /// <summary>
        /// Same shape as the environment message, matching actions on WorkerPoolId.
        /// </summary>
        string VetoWorkerPoolForScopedDeploymentActions(VetoContext context)
        {
            // Blank pool ids are skipped before the equality test, so actions with no pool are
            // never listed.
            var processes = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>().Take(5)
                .Select(deploymentProcess =>
                    $"{context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId).Name} ({string.Join(", ", deploymentProcess.AllEnabledActions.Where(a => !string.IsNullOrWhiteSpace(a.WorkerPoolId) && a.WorkerPoolId.Equals(context.DeletedDocumentId)))})");

            return "There are currently one or more deployment steps scoped to this worker pool. These must be removed before this pool can be deleted. The the following projects have steps scoped to this pool: " +
                   AsTextualList(processes);
        }

        /// <summary>
        /// Lists every referencing process, with no five-item cap, together with its email actions
        /// that name the deleted team.
        /// </summary>
        string VetoTeamsUsedInDeploymentActions(VetoContext context)
        {
            // An action qualifies only if it is an email action, its ToTeamIds property has a
            // value, and that value contains the deleted id.
            var processes = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>()
                .Select(deploymentProcess =>
                    $"{context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId).Name} in steps: ({string.Join(", ", deploymentProcess.AllEnabledActions.Where(a => a.ActionType == SpecialVariables.Action.Email.ActionTypeName && a.Properties[SpecialVariables.Action.Email.ToTeamIds].HasValue && a.Properties[SpecialVariables.Action.Email.ToTeamIds].Value.Contains(context.DeletedDocumentId)))})");

            return "There are currently one or more deployment steps that make use of this team. The reference to the team will need to be deleted first. The the following projects and steps reference this team: " +
                   AsTextualList(processes);
        }

        /// <summary>
        /// Removes the deleted channel from channel-scoped actions, prunes emptied actions and
        /// steps, saves the process, then cleans up the other channels' rules.
        /// </summary>
        void RemoveChannelFromDeploymentActions(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var deploymentProcess = LoadReferencingDocument<DeploymentProcess>(queryExecutor, context);

            // Frozen processes are release snapshots and are left unchanged.
            if (deploymentProcess.IsFrozen)
                return;

            // Index loops with a decrement after RemoveAt let items be removed in place without
            // skipping the next element.
            for (var stepIndex = 0; stepIndex < deploymentProcess.Steps.Count; stepIndex++)
            {
                var step = deploymentProcess.Steps[stepIndex];
                for (var actionIndex = 0; actionIndex < step.Actions.Count; actionIndex++)
                {
                    var action = step.Actions[actionIndex];
                    // An action with no channels applies to every channel and is not touched.
                    if (!action.Channels.Any()) continue;
                    // Channels [C1, C2] minus C1 keeps the action with C2; channels [C1] minus C1
                    // leave it empty, so the action is removed.
                    if (action.Channels.Remove(context.ReferencedDocumentId) && action.Channels.Count == 0)
                    {
                        step.Actions.RemoveAt(actionIndex);
                        actionIndex--;
                    }
                }
                // A step left with no actions is removed too, which also applies to a step that
                // had none to begin with.
                if (step.Actions.Count == 0)
                {
                    deploymentProcess.Steps.RemoveAt(stepIndex);
                    stepIndex--;
                }
            }
            // The process is saved before the rule cleanup, and that cleanup reads the pruned
            // action list.
            UpdateWithAuditEntry(queryExecutor, context, deploymentProcess);

            // Channel rules may point at actions that were just removed, so they are pruned
            // against the saved process.
            RemoveChannelRulesAndActionsReferencingRemovedSteps(queryExecutor, context, deploymentProcess);
        }

        /// <summary>
        /// Removes channel rule entries whose action id no longer exists in the process, and drops
        /// rules left with no entries.
        /// </summary>
        static void RemoveChannelRulesAndActionsReferencingRemovedSteps(IQueryExecutor queryExecutor, DeletionContext context, DeploymentProcess deploymentProcess)
        {
            // Action ids that survived the pruning; anything absent here is treated as removed.
            var allActionIds = new HashSet<string>(deploymentProcess.AllActions.Select(a => a.Id));
            var channels = queryExecutor.Query<Channel>().Where(nameof(Channel.ProjectId), UnarySqlOperand.Equal, deploymentProcess.ProjectId).ToList();
            // Lazy means the project is loaded only when a channel actually needs an audit event.
            var project = new Lazy<Project>(() => queryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId));
            // The channel being deleted is skipped, since it is going away anyway.
            foreach (var channel in channels.Where(channel => !channel.Id.Equals(context.ReferencedDocumentId)))
            {
                var removedRules = 0;
                // Iterates a copy so that channel.Rules.Remove inside the loop does not alter the
                // sequence being enumerated.
                foreach (var rule in channel.Rules.ToArray())
                {
                    // Counts removed package entries across all rules; a non-zero total is what
                    // triggers the event and save.
                    removedRules += rule.DeploymentActionPackages.RemoveWhere(x => !allActionIds.Contains(x.DeploymentActionId));
                    if (rule.DeploymentActionPackages.Count == 0)
                        channel.Rules.Remove(rule);
                }

                // Channels with nothing removed are neither saved nor audited.
                if (removedRules > 0)
                {
                    context.EventStore.Store(
                        queryExecutor,
                        Event.Build(EventCategory.Modified, channel.SpaceId)
                            .Append("Rules and Rule Steps removed for channel ")
                            .AppendReference(channel.Name, channel.Id)
                            .Append(" on project ")
                            .AppendReference(project.Value.Name, deploymentProcess.ProjectId)
                            .Append(" due to referenced steps being removed.")
                            .Build(),
                        channel);
                    // The audit event is stored before the update, mirroring UpdateWithAuditEntry.
                    queryExecutor.Update(channel);
                }
            }
        }

        /// <summary>
        /// Clears the clone link on each project copied from the deleted one; the project itself is
        /// kept.
        /// </summary>
        void RemoveClonedProjectIdsFromReferencingProjects(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var project = LoadReferencingDocument<Project>(queryExecutor, context);

            project.ClonedFromProjectId = null;
            UpdateWithAuditEntry(queryExecutor, context, project);
        }

        /// <summary>
        /// Used for both user role and team deletion; the scoped user role is deleted outright.
        /// </summary>
        void RemoveScopedUserRole(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // Loads with all permissions across every space partition, so the role is found
            // whatever the current user or space is.
            var scopedUserRole = LoadReferencingDocument<ScopedUserRole>(
                queryExecutor
                    .AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions()),
                context);

            // Deletion uses the original executor, which DeleteWithAuditEntry narrows to the
            // role's own space when it has one.
            DeleteWithAuditEntry(queryExecutor, context, scopedUserRole);
        }

        /// <summary>
        /// Detaches the deleted project from the tenant in both places the tenant records it.
        /// </summary>
        void RemoveProjectFromTenant(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var tenant = LoadReferencingDocument<Tenant>(queryExecutor, context);

            // ProjectEnvironments is keyed by project id, so removing the key drops that project's
            // environment list.
            tenant.ProjectEnvironments.Remove(context.ReferencedDocumentId);
            tenant.ProjectIds.Remove(context.ReferencedDocumentId);

            UpdateWithAuditEntry(queryExecutor, context, tenant);
        }

        /// <summary>
        /// Removes the deleted environment from every project's environment list on the tenant.
        /// </summary>
        void RemoveEnvironmentFromTenant(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var tenant = LoadReferencingDocument<Tenant>(queryExecutor, context);

            // The tenant is saved even if no list contained the environment.
            foreach (var environmentReferences in tenant.ProjectEnvironments.Values)
            {
                environmentReferences.Remove(context.ReferencedDocumentId);
            }

            UpdateWithAuditEntry(queryExecutor, context, tenant);
        }

        /// <summary>
        /// Strips the deleted id from one scope field of a live variable set and saves it.
        /// </summary>
        void RemoveVariableScope(IOctopusQueryExecutor queryExecutor, DeletionContext context, ScopeField field)
        {
            var variableSet = LoadReferencingDocument<VariableSet>(queryExecutor, context);

            // Frozen variable sets are snapshots and keep their scopes.
            if (variableSet.IsFrozen)
                return;

            // The projection passed in drops only the deleted id from each scope value. For
            // example, scope [Env-1, Env-2] becomes [Env-2].
            variableSet.Variables.ModifyReferencesInFieldRemovingVariablesWhereAllRefsAreRemoved(field,
                v => ((IEnumerable<string>) v).Except(new[] {context.ReferencedDocumentId}));
            // The version is bumped before saving, so the edit counts as a new revision.
            variableSet.Version++;

            UpdateWithAuditEntry(queryExecutor, context, variableSet);
        }

        /// <summary>
        /// Removes the deleted id from one reference collection on the owner and saves the owner,
        /// loading with the caller's executor as is.
        /// </summary>
        void RemoveFromCollection<TOwningDocument>(IOctopusQueryExecutor queryExecutor, DeletionContext context,
            Func<TOwningDocument, ReferenceCollection> collectionSelector)
            where TOwningDocument : class, IId, IHaveSpace
        {
            var owner = LoadReferencingDocument<TOwningDocument>(queryExecutor, context);

            var collection = collectionSelector(owner);
            collection.Remove(context.ReferencedDocumentId);

            UpdateWithAuditEntry(queryExecutor, context, owner);
        }

        /// <summary>
        /// Same as RemoveFromCollection, except the owner is loaded with all permissions across
        /// every space partition.
        /// </summary>
        void RemoveFromSpaceScopedCollection<TOwningDocument>(IOctopusQueryExecutor queryExecutor,
            DeletionContext context, Func<TOwningDocument, ReferenceCollection> collectionSelector)
            where TOwningDocument : class, IId, IHaveSpace
        {
            // The wider executor is used only for the load; the save goes through
            // UpdateWithAuditEntry using the owner's SpaceId.
            var owner = LoadReferencingDocument<TOwningDocument>(
                queryExecutor
                    .AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions()),
                context);

            var collection = collectionSelector(owner);
            collection.Remove(context.ReferencedDocumentId);

            UpdateWithAuditEntry(queryExecutor, context, owner);
        }

        /// <summary>
        /// Relationships without a registered rule raise an exception instead of returning null, so
        /// every relationship must be covered by the constructor.
        /// </summary>
        public DeletionRule GetRule(RelationshipIdentifier relationshipIdentifier)
        {
            DeletionRule deletionRule;
            if (!RulesById.TryGetValue(relationshipIdentifier, out deletionRule))
                throw new Exception("The deletion rule for the relationship " + relationshipIdentifier +
                                    " has not been defined.");
            return deletionRule;
        }

        /// <summary>
        /// Loads the document the rule acts on, found by ReferencingDocumentId, through whichever
        /// executor is passed in.
        /// </summary>
        static TDocument LoadReferencingDocument<TDocument>(IQueryExecutor queryExecutor, DeletionContext context)
            where TDocument : class, IId
        {
            var result = queryExecutor.Load<TDocument>(context.ReferencingDocumentId);
            return result;
        }

        /// <summary>
        /// Stores a Deleted audit event naming the owner and the deletion explanation, then deletes
        /// the owner.
        /// </summary>
        void DeleteWithAuditEntry<TDocument>(IOctopusQueryExecutor queryExecutor, DeletionContext context,
            TDocument owner)
            where TDocument : class, IDocument, IHaveSpace
        {
            // Documents that have a space are deleted through that space's executor; otherwise the
            // executor is used as given.
            var spaceSpecificQueryExecutor = owner.SpaceId != null ? queryExecutor.ForSpace(owner.SpaceId) : queryExecutor;
            // The event is written before the delete, using the same executor as the delete.
            context.EventStore.Store(
                spaceSpecificQueryExecutor,
                Event.Build(EventCategory.Deleted, owner.SpaceId)
                    .Append("Document ")
                    .AppendReference(owner.Name, owner.Id)
                    .Append(" was deleted. Details: " + context.DeletionExplanation)
                    .Build(),
                owner);
            // Runs only after the event has been stored, so a failure while storing the event
            // stops the delete.
            spaceSpecificQueryExecutor.Delete(owner);
        }

        /// <summary>
        /// Stores a Modified audit event describing the removed reference, then saves the owner.
        /// </summary>
        void UpdateWithAuditEntry<TDocument>(IOctopusQueryExecutor queryExecutor, DeletionContext context,
            TDocument owner)
            where TDocument : class, IId, IHaveSpace
        {
            // Unlike DeleteWithAuditEntry, documents without a space are saved through the system
            // context.
            var spaceSpecificQueryExecutor = owner.SpaceId != null ? queryExecutor.ForSpace(owner.SpaceId) : queryExecutor.ForSystemContext();
            // The event text uses the context's referencing and referenced names together with the
            // explanation carried on the context.
            context.EventStore.Store(
                spaceSpecificQueryExecutor,
                Event.Build(EventCategory.Modified, owner.SpaceId)
                    .Append("Document ")
                    .AppendReference(context.ReferencingDocumentName, context.ReferencingDocumentId)
                    .Append(" was modified to remove a reference to ")
                    .AppendReference(context.ReferencedDocumentName, owner.Id)
                    .Append(" which was deleted. Details: " + context.DeletionExplanation)
                    .Build(),
                owner);
            // The update follows the event and uses the same space or system executor.
            spaceSpecificQueryExecutor.Update(owner);
        }
    }
}
