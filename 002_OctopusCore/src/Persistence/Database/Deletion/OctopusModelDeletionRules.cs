/*
 * Builds a fixed set of cascade rules that decide what happens to documents that reference a
 * document being deleted, keyed by relationship. The constructor gives each relationship one of
 * three kinds of rule: an implicit delete of the referencing document, a veto that blocks the
 * deletion and formats a message, or a special action that edits or conditionally removes the
 * referencing document. Callers fetch rules through the three TryGet methods, one per kind.
 * Special actions load the referencing document through the query executor, change it, and save it
 * with or without a cascade audit event, while veto formatters query further documents to name
 * what blocks the deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Model.GitHub.PlatformHub;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Subscriptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Core.Features.GitHub.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.TinyTypes;
using Octopus.Variables;
using Action = Octopus.Variables.Special.SpecialVariables.Action;

namespace Octopus.Core.Persistence.Database.Deletion
{
    /// <summary>
    /// The rule set is fixed once the constructor returns, because the three dictionaries are only
    /// written through the private registration helpers, and those are only called from the
    /// constructor.
    /// </summary>
    internal class OctopusModelDeletionRules : IDeletionRules
    {
        /// <summary>
        /// Rules that delete the referencing documents along with the referenced one. A
        /// relationship can appear at most once here, because Dictionary.Add throws
        /// ArgumentException on a repeated key, and that would fail construction.
        /// </summary>
        readonly Dictionary<RelationshipIdentifier, IDeletionRule> deleteRules = new ();
        /// <summary>
        /// Veto rules, keyed the same way. A relationship can hold both a veto and a delete rule,
        /// as DeploymentToTask and ServerTaskToRunbookRun do, because each kind has its own
        /// dictionary.
        /// </summary>
        readonly Dictionary<RelationshipIdentifier, IDeletionRule> vetoRules = new ();
        /// <summary>
        /// Special rules, whose DeletionRule carries a delegate that edits or conditionally deletes
        /// the referencing document instead of deleting it outright.
        /// </summary>
        readonly Dictionary<RelationshipIdentifier, IDeletionRule> specialRules = new ();

        /// <summary>
        /// Registration order only matters for duplicate detection within one kind. Lookups go by
        /// key, so moving a registration changes nothing else.
        /// </summary>
        public OctopusModelDeletionRules()
        {
            // Delete rules carry only the relationship and an explanation: no formatter, special
            // action or condition is passed to the DeletionRule.
            Delete(RelationshipIdentifier.ApiKeyToUser, "All API keys belonging to a user will be deleted when the user is deleted.");
            Delete(RelationshipIdentifier.ServerTaskToArtifact, "All artifacts associated with a server task will be deleted when the server task is deleted.");

            // The generic overload binds the rule to StaticDeploymentEnvironment documents with
            // string keys. The formatter lists the name of every referencing account, so two
            // accounts A and B give "...following accounts: A, B".
            Veto<StaticDeploymentEnvironment, string>(RelationshipIdentifier.AccountToStaticEnvironment,
                "Environments that are referenced by accounts cannot be deleted. You will need to remove this environment from any accounts before deleting it.",
                _ =>
                    "The environment is currently referenced by the following accounts: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Same wording as the static-environment veto, but registered under the
            // parent-environment relationship, so either kind of environment is blocked by
            // accounts.
            Veto<ParentDeploymentEnvironment, string>(RelationshipIdentifier.AccountToParentEnvironment,
                "Environments that are referenced by accounts cannot be deleted. You will need to remove this environment from any accounts before deleting it.",
                _ =>
                    "The environment is currently referenced by the following accounts: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));
            
            // Non-generic veto with no condition. The message appends the names of all referencing
            // accounts.
            Veto(RelationshipIdentifier.AccountToTenant,
                "Tenants in use by accounts cannot be deleted. You will need to remove any accounts using this tenant or remove the tenant from these accounts before deleting this tenant.",
                _ =>
                    "The tenant currently has one or more accounts using it. You will need remove any accounts using this tenant or remove the tenant from these accounts before deleting this tenant. The tenant is used on the following accounts: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Removes the environment id from each dashboard configuration's
            // IncludedEnvironmentIds instead of blocking the deletion. The owning document is
            // keyed by string.
            Special(RelationshipIdentifier.DashboardConfigurationToStaticEnvironment,
                "The environment will be removed from any dashboard configurations", 
                (queryExecutor, context) => 
                    RemoveFromCollection<DashboardConfiguration, string, DeploymentEnvironmentId>(queryExecutor, context,
                        dc => dc.IncludedEnvironmentIds));

            // Same pattern for projects and, below, tenants: the generic helper loads the
            // dashboard configuration, drops the id from the selected collection and saves it with
            // an audit event.
            Special(RelationshipIdentifier.DashboardConfigurationToProject,
                "The project will be removed from any dashboard configurations",
                (queryExecutor, context) =>
                    RemoveFromCollection<DashboardConfiguration, string, ProjectId>(queryExecutor, context,
                        dc => dc.IncludedProjectIds));

            Special(RelationshipIdentifier.DashboardConfigurationToTenant,
                "The tenant will be removed from any dashboard configurations",
                (queryExecutor, context) =>
                    RemoveFromCollection<DashboardConfiguration, string, TenantId>(queryExecutor, context,
                        dc => dc.IncludedTenantIds));

            // Ephemeral and static environments are separate relationships, so deployments and
            // runbook runs each need one delete rule per environment kind.
            Delete(RelationshipIdentifier.DeploymentToEphemeralEnvironment,
                "All deployments to a given ephemeral environment are deleted when the environment is deleted.");
            
            Delete(RelationshipIdentifier.DeploymentToStaticEnvironment,
                "All deployments to a given environment are deleted when the environment is deleted.");

            Delete(RelationshipIdentifier.RunbookRunToEphemeralEnvironment,
                "All runbook runs to a given ephemeral environment are deleted when the environment is deleted.");
            
            Delete(RelationshipIdentifier.RunbookRunToStaticEnvironment,
                "All runbook runs to a given environment are deleted when the environment is deleted.");

            // Project, release, task and completion deletes chain together: deleting a project
            // deletes its deployments, and a deployment in turn deletes its task and completion
            // through the rules below.
            Delete(RelationshipIdentifier.DeploymentToProject, "All deployments for a project are deleted when the project is deleted.");
            Delete(RelationshipIdentifier.ProjectTriggerToProject, "All project triggers for a project are deleted when the project is deleted.");
            Delete(RelationshipIdentifier.DeploymentToRelease, "All deployments for a release are deleted when the release is deleted.");
            // This delete rule shares its key with the veto registered a few lines below. The two
            // live in different dictionaries, so both can be registered.
            Delete(RelationshipIdentifier.DeploymentToTask, "The deployment task is deleted when the deployment is deleted.");
            Delete(RelationshipIdentifier.DeploymentCompletionToDeployment, "The deployment completion is deleted when the deployment is deleted.");
            
            // The condition limits the veto to a referencing ServerTask that is running or
            // cancelling; finished tasks fall through to the delete rule. The condition only lets
            // those two state groups through, so the formatter shows the cancel-or-wait text for a
            // running state and the wait-for-cancel text for anything else.
            Veto<Deployment, DeploymentId>(RelationshipIdentifier.DeploymentToTask,
                "The deployment task is deleted when the deployment is deleted.",
                context => ServerTask.RunningStates.Contains(GetServerTaskState(context)) ? "A running server task cannot be deleted. You will need to cancel any related tasks or wait until they have completed." : "A cancelling server task cannot be deleted. You will need to wait until the task has cancelled.", 
                condition: (_, referencingDocument) => referencingDocument.Document is ServerTask task && (ServerTask.RunningStates.Contains(task.State) || ServerTask.CancellingStates.Contains(task.State)));

            // Freeze overrides recorded against a deployment have no meaning without it, so they
            // are deleted with it.
            Delete(RelationshipIdentifier.DeploymentFreezeOverrideToDeployment,
                "All deployment freeze overrides for a deployment are deleted when the deployment is deleted.");

            // Tenant and channel deletions remove their deployments, and a tenant also removes its
            // runbook runs.
            Delete(RelationshipIdentifier.DeploymentToTenant,
                "All deployments for a tenant are deleted when the tenant is deleted.");
            Delete(RelationshipIdentifier.DeploymentToChannel,
                "All deployments for a channel are deleted when the channel is deleted.");

            Delete(RelationshipIdentifier.RunbookRunToTenant,
                "All runbook runs for a tenant are deleted when the tenant is deleted.");

            // The manifest variable set is per deployment and is deleted with it. The process,
            // settings and runbook deletes that follow all cascade from a project or runbook
            // deletion.
            Delete(RelationshipIdentifier.DeploymentToVariableSet, "The manifest variable set for a deployment will be deleted when the deployment is deleted.");
            Delete(RelationshipIdentifier.DeploymentProcessToProject, "The deployment process of a project is automatically deleted.");
            Delete(RelationshipIdentifier.DeploymentSettingsToProject, "The deployment settings of a project is automatically deleted.");
            Delete(RelationshipIdentifier.RunbookToProject, "The Runbook of a project is automatically deleted.");
            Delete(RelationshipIdentifier.RunbookProcessToRunbook, "The steps of a Runbook is automatically deleted.");
            Delete(RelationshipIdentifier.RunbookSnapshotToRunbook, "The snapshots of a Runbook is automatically deleted.");
            Delete(RelationshipIdentifier.RunbookTriggerToRunbook, "The triggers linked to a Runbook are automatically deleted.");
            Delete(RelationshipIdentifier.RunbookWebhookTriggerToRunbook, "The webhook triggers linked to a Runbook are automatically deleted.");
            
            // Deleting a runbook snapshot deletes every run made from it.
            Delete(RelationshipIdentifier.RunbookRunToRunbookSnapshot,
                "All runs for a snapshot are deleted when the snapshot is deleted.");

            // A frozen runbook process can be shared by several snapshots, so it is only removed
            // when no other snapshot refers to it.
            Special(RelationshipIdentifier.FrozenRunbookProcessToRunbookSnapshot,
                "Frozen runbook processes will be removed if they are not referenced by any runbook snapshots",
                DeleteFrozenRunbookProcessesNotUsedBySnapshots);

            // The same method is registered for ReleaseToProjectVariableSetSnapshot further down;
            // it checks both releases and runbook snapshots before deleting.
            Special(RelationshipIdentifier.FrozenProjectVariablesToRunbookSnapshot,
                "Project variable set snapshot will be removed if it's not referenced by any runbook snapshots",
                DeleteProjectVariableSnaphotIfNotUsed);

            // Clears the published-snapshot pointer on every runbook with one SQL update instead
            // of loading each runbook, so no audit event is written for this change.
            Special(RelationshipIdentifier.RunbookToPublishedRunbookSnapshot,
                "Any reference to the published runbook snapshot on the runbook will be removed",
                DeletePublishedSnapshotRunbookReference);

            // Runbook runs mirror deployments: the manifest variables and the run task are deleted
            // with the run.
            Delete(RelationshipIdentifier.ManifestVariablesToRunbookRun, "The manifest variable set for a runbook run will be deleted when the run is deleted.");
            Delete(RelationshipIdentifier.ServerTaskToRunbookRun, "The run task is deleted when the runbook run is deleted.");
            // Same running-or-cancelling guard as the deployment task veto, here for the task of a
            // runbook run; tasks in other states are deleted by the rule above.
            Veto<RunbookRun, string>(RelationshipIdentifier.ServerTaskToRunbookRun,
                "The run task is deleted when the deployment is deleted.",
                context => ServerTask.RunningStates.Contains(GetServerTaskState(context)) ? "A running server task cannot be deleted. You will need to cancel any related tasks or wait until they have completed." : "A cancelling server task cannot be deleted. You will need to wait until the task has cancelled.", 
                condition: (_, referencingDocument) => referencingDocument.Document is ServerTask task && (ServerTask.RunningStates.Contains(task.State) || ServerTask.CancellingStates.Contains(task.State)));

            // Removes scope entries of the ProcessOwner field that point at the deleted runbook,
            // leaving the variables themselves in place.
            Special(RelationshipIdentifier.VariableSetToRunbook,
                "Variable scope will be removed if they are scoped to a runbook which is deleted.",
                (queryExecutor, context) =>
                    RemoveVariableScope(queryExecutor, context, ScopeField.ProcessOwner));
            
            // Fixed message with no list of processes; it points the user to the usage tab for
            // details.
            Veto(RelationshipIdentifier.RunbookProcessToStepTemplate,
                "Steps templates that are used in a runbook process can't be deleted. Remove the steps based on this template before deleting the template.",
                _ =>
                    "The step template is currently used in one or more runbook processes. Please remove or detach the step template from the associated runbook before attempting to delete again. Detailed usage information can be obtained from the usage tab.");

            // The formatter names each runbook and the email steps that address the team.
            Veto(RelationshipIdentifier.RunbookProcessToTeam,
                "Teams that are responsible for one or more manual deployment steps or as contacts for email steps cannot be deleted. You will need to remove the team from the list of teams responsible for completing any manual step or email notification step.",
                VetoTeamsUsedInRunbookActions);

            // The formatter lists the names of the subscriptions that reference the team.
            Veto(RelationshipIdentifier.SubscriptionToTeam,
                "Teams that are receive emails from subscriptions cannot be deleted. You will need to remove the team from the list of teams on any subscription.",
                GetSubscriptionsUsedByTeam);
            
            // Environment vetoes for deployment and runbook steps; the formatters name at most
            // five processes and the enabled steps scoped to the environment.
            Veto(RelationshipIdentifier.DeploymentProcessToStaticEnvironment,
                "Environments that are directly referenced by deployment steps in a project cannot be deleted.",
                VetoEnvironmentForScopedDeploymentActions);

            Veto(RelationshipIdentifier.RunbookProcessToStaticEnvironment,
                "Environments that are directly referenced by runbook steps in a project cannot be deleted.",
                VetoEnvironmentForScopedRunbookActions);

            // The formatter, unlike the environment and worker pool ones, is not capped and names
            // every referencing deployment process.
            Veto(RelationshipIdentifier.DeploymentProcessToTeam,
                "Teams that are responsible for one or more manual deployment steps or as contacts for email steps cannot be deleted. You will need to remove the team from the list of teams responsible for completing any manual step or email notification step.",
                VetoTeamsUsedInDeploymentActions);


            // Account vetoes for deployment and runbook processes use fixed messages with no list
            // of projects.
            Veto(RelationshipIdentifier.DeploymentProcessToAccount,
                "Accounts that are directly referenced by steps in a project cannot be deleted. You will need to select another account in each deployment step for any projects that use this account before deleting this account.",
                _ => "The account is currently used in the deployment steps of one or more projects.");

            Veto(RelationshipIdentifier.RunbookProcessToAccount,
                "Accounts that are directly referenced by steps in a project cannot be deleted. You will need to select another account in each deployment step for any projects that use this account before deleting this account.",
                _ => "The account is currently used in runbook steps of one or more projects.");

            // Deployment-process counterpart of the runbook step template veto registered earlier.
            Veto(RelationshipIdentifier.DeploymentProcessToStepTemplate,
                "Steps templates that are used in a deployment process can't be deleted. Remove the steps based on this template before deleting the template.",
                _ =>
                    "The step template is currently used in one or more deployment processes. Please remove or detach the step template from the associated project before attempting to delete again. Detailed usage information can be obtained from the usage tab.");
            
            // Interruptions are deleted along with the project, any of the three environment
            // kinds, or the task they belong to.
            Delete(RelationshipIdentifier.InterruptionToProject,
                "When a project is deleted, any interruptions for the project will also be deleted.");

            Delete(RelationshipIdentifier.InterruptionToDynamicEnvironment,
                "When a dynamic environment is deleted, any interruptions for the environment will also be deleted.");
            
            Delete(RelationshipIdentifier.InterruptionToEphemeralEnvironment,
                "When a ephemeral environment is deleted, any interruptions for the environment will also be deleted.");
            
            Delete(RelationshipIdentifier.InterruptionToStaticEnvironment,
                "When an environment is deleted, any interruptions for the environment will also be deleted.");
            
            Delete(RelationshipIdentifier.InterruptionToTask,
                "When a task is deleted, any interruptions for the task will also be deleted.");
            
            // The wording depends on the library variable set's content type: Variables gives
            // "variable set", any other type gives "script module". The names of all including
            // projects follow.
            Veto(RelationshipIdentifier.ProjectToLibraryVariableSet,
                "Library variable sets/script modules included in projects cannot be deleted. You will need to remove this variable set/script module from projects that use it before deleting it.",
                context => $"The {(GetLibraryVariableSetType(context) == VariableSetContentType.Variables ? "variable set" : "script module")} can't be deleted because its included in the following projects: " +
                           AsTextualList(context.ReferencedDocuments.Select(r => r.DocumentName)));    

            // Static and parent environments each get this veto, so targets in either block the
            // deletion.
            Veto(RelationshipIdentifier.DeploymentTargetToStaticEnvironment,
                "Environments that contain deployment targets cannot be deleted. You will need to move any deployment targets in this environment to a new environment, or delete them, before deleting this environment.",
                _ =>
                    "The environment currently has one or more deployment targets assigned to it. These must be moved to a different environment or deleted before this environment can be deleted. The environment contains the following deployment targets: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.DeploymentTargetToParentEnvironment,
                "Environments that contain deployment targets cannot be deleted. You will need to move any deployment targets in this environment to a new environment, or delete them, before deleting this environment.",
                _ =>
                    "The environment currently has one or more deployment targets assigned to it. These must be moved to a different environment or deleted before this environment can be deleted. The environment contains the following deployment targets: " +
                    AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Tenant deletion is blocked by deployment targets and, separately, by accounts and
            // certificates scoped to it.
            Veto(RelationshipIdentifier.DeploymentTargetToTenant,
                "Tenants in use by deployment targets cannot be deleted. You will need remove any deployment targets using this tenant or remove the tenant from these deployment targets before deleting this tenant.",
                _ =>
                    "The tenant currently has one or more deployment targets using it. You will need remove any deployment targets using this tenant or remove the tenant from these deployment targets before deleting this tenant. The tenant is used on the following deployment targets: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Scheduled trigger vetoes for environment, channel and tenant each list every
            // referencing trigger by name.
            Veto(RelationshipIdentifier.ScheduledTriggerToStaticEnvironment,
                "Environments that are being used by a scheduled trigger cannot be deleted. You will need to edit any scheduled triggers that reference this environment, and remove the environment from the list of environments that the scheduled trigger deploys to.",
                _ => $"You will need to edit the following scheduled trigger and remove this environment: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ScheduledTriggerToChannel,
                "Channels that are being used by a scheduled trigger cannot be deleted. You will need to edit any scheduled triggers that reference this channel, and remove the channel as a deployment condition.",
                _ => $"You will need to edit the following scheduled trigger and remove this channel: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ScheduledTriggerToTenant,
                "Tenants that are being used by a scheduled trigger cannot be deleted. You will need to edit any scheduled triggers that reference this tenant, and remove the tenant as a deployment context.",
                _ => $"You will need to edit the following scheduled trigger and remove this tenant: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Accounts are blocked by deployment targets and by workers, each with its own
            // relationship and message.
            Veto(RelationshipIdentifier.DeploymentTargetToAccount,
                "Accounts in use by deployment targets cannot be deleted. You will need to move any deployment targets using this account to a different one, or delete them, before deleting this account.",
                _ =>
                    "The account currently has one or more deployment targets using it. These must be moved to a different account or deleted before this account can be deleted. The account is used by the following deployment targets: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.WorkerToAccount,
                "Accounts in use by workers cannot be deleted. You will need to move any workers using this account to a different one, or delete them, before deleting this account.",
                _ =>
                    "The account currently has one or more worker machines using it. These must be moved to a different account or deleted before this account can be deleted. The account is used by the following workers: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Fixed message; the projects in the group are not named.
            Veto(RelationshipIdentifier.ProjectToProjectGroup,
                "Project groups that contain projects cannot be deleted. You will need to assign any projects in this project group to another project group before deleting the project group.",
                _ => "The project group cannot be deleted as it currently contains one or more projects.");

            // Lists every referencing project group by name.
            Veto(RelationshipIdentifier.ProjectGroupToStaticEnvironment,
                "Environments that are being used by a project group cannot be deleted. You will need to edit any project groups that reference this environment, and remove the environment from the list of environments that the project group can deploy to.",
                _ => $"You will need to edit the following project groups and remove this environment from the list of environments, before you can delete this environment. The environment is currently referenced by the following project groups: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Lifecycle-related vetoes: a retention policy or an environment used by a lifecycle,
            // and a lifecycle used by a project or channel, block deletion.
            Veto(RelationshipIdentifier.LifecycleToRetentionPolicy,
                "Retention policies that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this retention policy.",
                _ => $"This retention policy cannot be deleted because it is being used by the following lifecycles: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.LifecycleToStaticEnvironment,
                "Environments that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this environment.",
                _ => $"This environment cannot be deleted because it is being used by the following lifecycles: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ProjectToLifecycle,
                "Lifecycles that are being used by a project cannot be deleted. You will need to edit any projects that use this lifecycle.",
                _ => $"This lifecycle cannot be deleted because it is being used by the following projects: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ChannelToLifecycle,
                "Lifecycles that are being used by a channel cannot be deleted.  You will need to edit any channels that use this lifecycle.",
                _ => $"This lifecycle cannot be deleted because it is being used by the following channels: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // Deleting a project deletes its releases and channels outright; a channel with
            // releases is vetoed separately.
            Delete(RelationshipIdentifier.ReleaseToProject, "Any releases for a project will be deleted when the project is deleted.");
            Delete(RelationshipIdentifier.ChannelToProject, "All channels for a project are deleted when the project is deleted.");

            // The condition receives the channel being deleted and the referencing document, and
            // vetoes only when the document is a Project whose release creation strategy points at
            // this channel. A document that is not a Project makes the cast null, so the
            // comparison is false and no veto applies.
            Veto(RelationshipIdentifier.AutomaticReleaseCreationToChannel,
                "Channels that are used by an automatic release creation strategy cannot be remove until the strategy is updated.",
                condition: (channel, doc) => (doc.Document as Project)?.ReleaseCreationStrategy.ChannelId == channel.Id,
                formatter: _ => "The project is configured with an automatic release creation (ARC) strategy using this Channel. Update or remove the ARC strategy before deleting this Channel.");

            // The four scoped-role vetoes load the scoped user roles and then their teams to list
            // team names, not the scoped role documents themselves.
            Veto(RelationshipIdentifier.ScopedUserRoleToProjectGroup,
                "Project groups that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically for this project group.",
                _ => $"This project group cannot be deleted because it restricts permissions for the following teams: " + TeamNamesForScopedUserRoles(_));

            Veto(RelationshipIdentifier.ScopedUserRoleToStaticEnvironment,
                "Environments that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this environment.",
                _ => $"This environment cannot be deleted because it restricts permissions for the following teams: " + TeamNamesForScopedUserRoles(_));

            Veto(RelationshipIdentifier.ScopedUserRoleToProject,
                "Projects that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this project.",
                _ => $"This project cannot be deleted because it restricts permissions for the following teams: " + TeamNamesForScopedUserRoles(_));

            Veto(RelationshipIdentifier.ScopedUserRoleToTenant,
                "Tenants that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this Tenant.",
                _ => $"This Tenant cannot be deleted because it restricts permissions for the following teams: " + TeamNamesForScopedUserRoles(_));

            // Deleting a user role or a team deletes every scoped user role that links to it, with
            // an audit event for each.
            Special(RelationshipIdentifier.UserRoleToScopedUserRole,
                "The user role will be removed from any scoped user roles they are linked to.",
                RemoveScopedUserRole);

            Special(RelationshipIdentifier.TeamToScopedUserRole,
                "The team will be removed from any scoped user roles they are linked to.",
                RemoveScopedUserRole);

            // Tenants stay, but the project is disconnected from each one that links to it.
            Special(RelationshipIdentifier.TenantToProject,
                "The project will be removed from any tenants they are linked to.",
                RemoveProjectFromTenant);

            // The environment is disconnected from all projects on each linked tenant.
            Special(RelationshipIdentifier.TenantToStaticEnvironment,
                "Tenant environment connections will be deleted when an environment is deleted.",
                RemoveEnvironmentFromTenant);

            // Tenant variables are deleted outright when their environment, tenant, project or
            // library variable set is deleted.
            Delete(RelationshipIdentifier.TenantVariableToStaticEnvironment, "Tenant variables scoped to an environment will be deleted when the environment is deleted.");
            Delete(RelationshipIdentifier.TenantVariableToTenant, "Tenant variables will be deleted when the Tenant is deleted.");
            Delete(RelationshipIdentifier.TenantVariableToProject, "Tenant variables will be deleted when their owner is deleted.");
            Delete(RelationshipIdentifier.TenantVariableToLibraryVariableSet, "Tenant variables will be deleted when their owner is deleted.");

            // Takes the user out of each team's member list rather than deleting the team.
            Special(RelationshipIdentifier.TeamToMember, "The user will be removed from any teams they are in.",
                RemoveUserFromTeam);

            // A project's variable set is deleted with its owner.
            Delete(RelationshipIdentifier.VariableSetToProject, "A variable set will be deleted when its owner is deleted.");
            
            // Fixed message whose wording follows the content type, as in the project veto above.
            Veto(RelationshipIdentifier.LibraryVariableSetToVariableSetSnaphots,
                "Library variable set can't be deleted when its snapshots are in use.",
                _ => $"The {(GetLibraryVariableSetType(_) == VariableSetContentType.Variables ? "variable set" : "script module")} can't be deleted because it's currently being referenced in a release or runbook snapshot. Please refer to usages for more detail.");
            
            Delete(RelationshipIdentifier.LibraryVariableSetToCurrentVariableSet,
                "Library variable set will be deleted when all its snapshots are deleted.");

            // Static and parent environments both strip Environment scope entries; deployment
            // targets strip Machine scope entries below.
            Special(RelationshipIdentifier.VariableSetToStaticEnvironment,
                "Variables will be removed if they are scoped to an environment and the environment is deleted.",
                (queryExecutor, context) =>
                    RemoveVariableScope(queryExecutor, context, ScopeField.Environment));

            Special(RelationshipIdentifier.VariableSetToParentEnvironment,
                "Variables will be removed if they are scoped to an environment and the environment is deleted.",
                (queryExecutor, context) =>
                    RemoveVariableScope(queryExecutor, context, ScopeField.Environment));

            Special(RelationshipIdentifier.VariableSetToDeploymentTarget,
                "Variables will be removed if they are scoped to a deployment target and the deployment target is deleted.",
                (queryExecutor, context) =>
                    RemoveVariableScope(queryExecutor, context, ScopeField.Machine));

            // Account vetoes for variables and tenant variables use fixed messages that point to
            // the usage view.
            Veto(RelationshipIdentifier.VariableSetToAccount,
                "Accounts can not be deleted when a variable references the account.",
                _ =>
                    "This account cannot be deleted as it is currently referenced by a variable. Please refer to account usage for more detail.");

            Veto(RelationshipIdentifier.TenantVariableToAccount,
                "Accounts can not be deleted when a tenant variable references the account.",
                _ => "This account cannot be deleted as it is being referenced as a variable by a tenant. Please refer to account usage for more detail.");

            // At most five release names are listed and the remainder is not counted: a channel
            // with eight releases shows only the first five names the query returns.
            Veto(RelationshipIdentifier.ReleaseToChannel,
                "Channels with releases cannot be deleted. You will need to delete the releases.",
                context => $"This channel has releases including: " +
                           AsTextualList(context.ReferencedDocuments.Take(5).Select(x => x.DocumentName)));

            // Strips the channel from channel-scoped actions and removes actions and steps left
            // with no channel; channels with rules on removed steps are cleaned up afterwards.
            Special(RelationshipIdentifier.DeploymentProcessToChannel,
                "Deployment process steps and actions that are scoped to a channel will be deleted if the channel is deleted.",
                RemoveChannelFromDeploymentActions
            );

            // Clears the cloned-from reference on projects that were cloned from the deleted
            // project.
            Special(RelationshipIdentifier.ClonedProjectToProject,
                "Projects that were cloned from this project will have their reference set to null if the original project is deleted.",
                RemoveClonedProjectIdsFromReferencingProjects);

            Special(RelationshipIdentifier.ReleaseToProjectVariableSetSnapshot,
                "Project variable set snapshot will be removed if it's referenced by no other snapshot",
                DeleteProjectVariableSnaphotIfNotUsed);

            // Deletes the release's deployment process snapshot only when no other release points
            // at it.
            Special(RelationshipIdentifier.ReleaseToDeploymentProcess,
                "Deployment processes will be removed if they are referenced by no other release",
                (queryExecutor, context) =>
            {
                // ReferencingDocumentId is the process snapshot and ReferencedDocumentId the
                // release being deleted. The cast throws InvalidCastException if the id is of
                // another type.
                var deploymentProcessId = (DeploymentProcessIdentifier)context.ReferencingDocumentId;
                var releaseId = context.ReferencedDocumentId;

                // The release being deleted is excluded from the count. Example: releases R1 and
                // R2 share snapshot P; deleting R1 counts R2, gets 1 and keeps P, while deleting
                // R2 later counts 0 and deletes P.
                if (queryExecutor.Query<Release>().Count(r => r.Id != ReleaseIdExtensionMethods.ToReleaseId(releaseId) && r.ProjectDeploymentProcessSnapshotId == deploymentProcessId) ==  0)
                    queryExecutor.Delete<DeploymentProcess, DeploymentProcessIdentifier>(deploymentProcessId);
            });

            // Removes Channel scope entries that point at the deleted channel.
            Special(RelationshipIdentifier.VariableSetToChannel,
                "Variables will be removed if they are scoped to a channel and the channel is deleted.",
                (queryExecutor, context) =>
                    RemoveVariableScope(queryExecutor, context, ScopeField.Channel));

            // The three override handlers rebuild the project's auto-deploy override list without
            // entries for the deleted environment, release or tenant.
            Special(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToStaticEnvironment,
                "Project auto-deploy-release-overrides that are scoped to an environment will be deleted if the environment is deleted.",
                RemoveEnvironmentFromProjectAutoDeployReleaseOverrides);

            Special(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToRelease,
                "Project auto-deploy-release-overrides that are scoped to an release will be deleted if the release is deleted.",
                RemoveReleaseFromProjectAutoDeployReleaseOverrides);

            Special(RelationshipIdentifier.ProjectAutoDeploymentReleaseOverrideToTenant,
                "Project auto-deploy-release-overrides that are scoped to an tenant will be deleted if the tenant is deleted.",
                RemoveTenantFromProjectAutoDeployReleaseOverrides);

            // A machine-filter trigger loses the environment and is deleted once no environment
            // remains.
            Special(RelationshipIdentifier.ProjectTriggerToStaticEnvironment,
                "Project triggers that are scoped to an environment will be deleted or have the environment removed when the environment is deleted.",
                RemoveEnvironmentFromProjectTrigger);

            // Certificate vetoes for static and parent environments and for tenants list every
            // referencing certificate by name.
            Veto(RelationshipIdentifier.CertificateToStaticEnvironment,
                "Environments cannot be deleted while there are certificates scoped to them.",
                context => "You will need to edit the following certificates and remove this environment from their environments list: " + AsTextualList(context.ReferencedDocuments.Select(doc => doc.DocumentName))); 

            Veto(RelationshipIdentifier.CertificateToParentEnvironment,
                "Environments cannot be deleted while there are certificates scoped to them.",
                _ => "You will need to edit the following certificates and remove this environment from their environments list: " + AsTextualList(_.ReferencedDocuments.Select(doc => doc.DocumentName)));

            Veto(RelationshipIdentifier.CertificateToTenant,
                "Tenants cannot be deleted while there are certificates scoped to them.",
                _ => "You will need to edit the following certificates, including archived, and remove this tenant from their tenants list: " + AsTextualList(_.ReferencedDocuments.Select(doc => doc.DocumentName)));

            // Names the distinct projects or library variable sets that own the variable sets
            // holding the certificate as a value.
            Veto(RelationshipIdentifier.VariableSetToCertificate,
                "Certificates cannot be deleted while they are the value of variables.",
                context => VetoVariableReference(context, owners =>
                    "This certificate cannot be deleted as it is the value of variables in the following projects/library variable sets: " +
                    AsTextualList(owners)));

            Veto(RelationshipIdentifier.TenantVariableToCertificate,
                "Certificates cannot be deleted while they are the value of Tenant variables",
                context =>
                {
                    // Tenant ids are de-duplicated first, so a tenant with several variables
                    // holding the certificate is loaded and named once.
                    var tenantIds = context.ReferencedDocuments.Select(doc => ((TenantVariable)doc.Document).TenantId).Distinct();
                    var tenants = context.QueryExecutor.LoadMany<Tenant>(tenantIds.Select(x => x.Value).ToArray());
                    // Shows the first five tenant names and a count of the rest. Example: seven
                    // tenants give five names followed by " and 2 more."; five or fewer give no
                    // suffix.
                    return
                        "This certificate cannot be deleted as it is the value of variables in the following Tenants: " +
                        AsTextualList(tenants.Take(5).Select(t => t.Name)) +
                        (tenants.Count() > 5 ? $" and {tenants.Count() - 5} more." : "");
                });
                
            // Worker pool vetoes cover workers inside the pool and deployment targets that use it
            // as their default pool.
            Veto(RelationshipIdentifier.WorkerToWorkerPool,
                "WorkerPools that contain workers cannot be deleted. You will need to move any workers in this pool to another pool, or delete them, before deleting this pool.",
                _ =>
                    "The pool currently has one or more workers assigned to it. These must be moved to a different pool or deleted before this pool can be deleted. The worker pool contains the following workers: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.DeploymentTargetToWorkerPool,
                "WorkerPools that are the default pool for a deployment target cannot be deleted. You will need to move any deployment targets using this pool to a different one, or delete them, before deleting this pool.",
                _ =>
                    "The pool currently has one or more deployment targets using it as a default worker pool. These must be moved to a different pool or deleted before this worker pool can be deleted. The worker pool is used by the following deployment targets: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));

            // A worker leased by a running task blocks its own deletion.
            Veto(RelationshipIdentifier.LeasesToWorkers,
                "A Worker can not be deleted if Octopus is using it for a deployment task.",
                _ =>
                    "The worker machine is being used in one or more deployment tasks. Set the worker to disabled, wait for all tasks using the work to complete and then try again.");

            // Step-scoped worker pool vetoes; the formatters name at most five processes.
            Veto(RelationshipIdentifier.DeploymentProcessToWorkerPool,
                "Deployment process steps and actions that are scoped to a worker pool cannot be deleted.",
                VetoWorkerPoolForScopedDeploymentActions);

            Veto(RelationshipIdentifier.RunbookProcessToWorkerPool,
                "Runbook process steps and actions that are scoped to a worker pool cannot be deleted.",
                VetoWorkerPoolForScopedRunbookActions);

            // Fixed message telling the user to drain the node first.
            Veto(RelationshipIdentifier.CalvaDorNodeToRunningServerTask,
                "CalvaDor nodes can not be deleted while they are running tasks.",
                _ =>
                    "Tasks are currently executing on the node. Drain the node to prevent further tasks from running, wait until the current tasks are complete and then delete the node.");

            // Node status documents are deleted with the node.
            Delete(RelationshipIdentifier.CalvaDorNodeToCalvaDorNodeStatus, "CalvaDor node status information will be deleted when the node is deleted.");

            // Certificate deletion is also blocked by deployment targets that reference it.
            Veto(RelationshipIdentifier.DeploymentTargetToCertificate,
                "Certificates referenced by deployment targets cannot be deleted.",
                _ =>
                    "The certificate is currently referenced by the following deployment targets: " +
                        AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));
            
            // Lists every project that uses the Git credential.
            Veto(RelationshipIdentifier.ProjectToGitCredential,
                "Git credentials used in a project cannot be deleted.",
                _ => "The Git credential is currently used by the following projects: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));
            
            // Space-level and hub-level app connections are separate document types, so each has
            // its own generic veto with a GitHubAppConnectionId key.
            Veto<SpaceGitHubAppConnection, GitHubAppConnectionId>(RelationshipIdentifier.ProjectToGitHubAppConnection,
                "GitHub App connection used in a project cannot be deleted.",
                _ => "The GitHub App connection is currently used by the following projects: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));
            
            Veto<PlatformHubGitHubAppConnection, GitHubAppConnectionId>(RelationshipIdentifier.PlatformHubConnectionConfigurationToGitHubAppConnection,
                "GitHub App connection used in PlatformHub version control settings cannot be deleted.",
                _ => "This GitHub App connection is in use by Platform Hub version control settings. Remove it from Platform Hub version control settings before deleting.");

            // Insights reports drop deleted projects, tenants and project groups from their id
            // collections through the generic helper.
            Special(RelationshipIdentifier.InsightsReportToProject,
                "A project will be removed from an Insights Report when it is deleted.",
                (queryExecutor, context) =>
                    RemoveFromCollection<InsightsReport, InsightsReportId, ProjectId>(queryExecutor, context, w => w.ProjectIds));
            
            Special(RelationshipIdentifier.InsightsReportToTenant,
                "A tenant will be removed from an Insights Report when it is deleted.",
                (queryExecutor, context) =>
                    RemoveFromCollection<InsightsReport, InsightsReportId, TenantId>(queryExecutor, context, w => w.TenantIds));
            
            // Environments sit inside environment groups, so this relationship needs its own
            // handler instead of the generic helper.
            Special(RelationshipIdentifier.InsightsReportToStaticEnvironment,
                "An environment will be removed from an Insights Report when it is deleted.", RemoveEnvironmentFromInsightsReportWhenDeleted);
            
            Special(RelationshipIdentifier.InsightsReportToProjectGroup,
                "A project group will be removed from an Insights Report when it is deleted.",
                (queryExecutor, context) =>
                    RemoveFromCollection<InsightsReport, InsightsReportId, ProjectGroupId>(queryExecutor, context,
                        w => w.ProjectGroupIds));
            
            // Channels are removed from the report's ChannelIds by a dedicated handler.
            Special(RelationshipIdentifier.InsightsReportToChannel,
                "A channel will be removed from an Insights Report when it is deleted.", RemoveChannelFromInsightsReportWhenDeleted);

            // Shared deployment freezes lose the project's scope entries, while a project-level
            // freeze is deleted outright with its project.
            Special(RelationshipIdentifier.DeploymentFreezeToProject,
                "A project will be removed from a deployment freeze when it is deleted.",
                RemoveProjectFromDeploymentFreezeWhenDeleted);

            Delete(RelationshipIdentifier.ProjectDeploymentFreezeToProject,
                "A project level deployment freeze will be removed when the project is deleted.");

            // Removes the environment from freeze scopes and drops projects left with no
            // environments.
            Special(RelationshipIdentifier.DeploymentFreezeToEnvironment,
                "An environment will be removed from a deployment freeze when it is deleted",
                RemoveEnvironmentFromDeploymentFreezeWhenDeleted);

            // Removes tenant-scoped entries for the deleted tenant from each freeze.
            Special(RelationshipIdentifier.DeploymentFreezeToTenant,
                "An tenant will be removed from a deployment freeze when it is deleted",
                RemoveTenantFromDeploymentFreezeWhenDeleted);

            // Task approvals, OIDC identities, sessions and code verifiers are deleted with their
            // owners; verifiers cascade from sessions, which cascade from users.
            Delete(RelationshipIdentifier.ServerTaskToServerTaskApproval, "All task approvals associated with a server task will be deleted when the server task is deleted.");
            Delete(RelationshipIdentifier.ServiceAccountOidcIdentityToUser, "All OIDC identities belonging to a user will be deleted when the user is deleted.");
            Delete(RelationshipIdentifier.UserSessionToUser, "All UserSessions belonging to a user will be deleted when the user is deleted.");
            Delete(RelationshipIdentifier.PkceCodeVerifierToUserSession, "All Pkce Code Verifiers associated with a UserSession will be deleted when the session is deleted.");

            // Lists every trigger that references the channel.
            Veto(RelationshipIdentifier.FeedTriggerToChannel,
                "Channels that are being used by a project trigger cannot be deleted. You will need to edit or remove any project triggers that reference this channel.",
                _ => $"You will need to edit the following trigger and remove this channel: " + AsTextualList(_.ReferencedDocuments.Select(r => r.DocumentName)));
            
            // Resource manifest documents are deleted with their deployment or runbook run.
            Delete(RelationshipIdentifier.DeploymentToDeploymentKubernetesResourceManifest, "All Kubernetes resource manifests will be deleted when the deployment is deleted.");
            Delete(RelationshipIdentifier.RunbookRunToRunbookRunKubernetesResourceManifest, "All Kubernetes resource manifests will be deleted when the runbook run is deleted.");

            // Runbooks keep existing but lose the deleted environment from their environment list.
            Special(RelationshipIdentifier.RunbookToStaticEnvironment,
                "An environment will be removed from a runbook when it is deleted.",
                RemoveEnvironmentFromRunbookWhenDeleted);
            
            // The application, source state and interruption rules form a chain: a gateway
            // deletion deletes its applications, which delete their source git states.
            Delete(RelationshipIdentifier.ArgoCDApplicationToArgoCDGateway, 
                "All Argo CD applications will be deleted when the Argo CD Gateway is deleted.");
            
            Delete(RelationshipIdentifier.ArgoCDApplicationSourceGitStateToArgoCDApplication,
                "All Argo CD application source git states will be deleted when the Argo CD application is deleted.");
            
            Delete(RelationshipIdentifier.ArgoCDApplicationSourceGitStateToArgoCDApplicationSource,
                "All Argo CD application source git states will be deleted when the Argo CD application source is deleted.");
            
            Delete(RelationshipIdentifier.InterruptionArgoCDApplicationSyncToInterruption,
                "All Argo CD application sync information will be deleted when the Interruption is deleted.");
            
            Delete(RelationshipIdentifier.InterruptionPullRequestToInterruption,
                "All pull request information will be deleted when the Interruption is deleted.");
        }

        /// <summary>
        /// Returns the State of the one ServerTask among the referenced documents. It is only
        /// called from the task veto formatters after their condition matched, and SingleOrDefault
        /// throws InvalidOperationException if more than one ServerTask is present.
        /// </summary>
        static ServerTaskState GetServerTaskState(VetoContext context)
        {
            return context.ReferencedDocuments.Select(x => x.Document).OfType<ServerTask>().SingleOrDefault().State;
        }

        /// <summary>
        /// The report id comes from the referencing document and the environment id from the
        /// referenced one.
        /// </summary>
        static void RemoveEnvironmentFromInsightsReportWhenDeleted(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            var insightsReport = queryExecutor.Load<InsightsReport, InsightsReportId>((InsightsReportId)context.ReferencingDocumentId);
            var deletedEnvironmentId = context.ReferencedDocumentId.ToDeploymentEnvironmentId();
            // The environment is removed from every environment group; a group left empty stays in
            // the report.
            insightsReport.EnvironmentGroups.ForEach(e => e.Environments.Remove(deletedEnvironmentId));
            
            // Saved in the report's space when it has one, with a cascade modified event written
            // first.
            UpdateWithAuditEntry<InsightsReport, InsightsReportId>(queryExecutor, context, insightsReport);
        }
        
        static void RemoveChannelFromInsightsReportWhenDeleted(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // The cast requires ReferencingDocumentId to already be an InsightsReportId; otherwise
            // it throws InvalidCastException.
            var insightsReport = queryExecutor.Load<InsightsReport, InsightsReportId>((InsightsReportId)context.ReferencingDocumentId);
            var channelId = context.ReferencedDocumentId.ToChannelId();
            insightsReport.ChannelIds.Remove(channelId);
            
            UpdateWithAuditEntry<InsightsReport, InsightsReportId>(queryExecutor, context, insightsReport);
        }

        /// <summary>
        /// Loads the library variable set being deleted by DeletedDocumentId; its ContentType only
        /// chooses between the "variable set" and "script module" wording of the vetoes.
        /// </summary>
        VariableSetContentType GetLibraryVariableSetType(VetoContext context) => context.QueryExecutor.Load<LibraryVariableSet>(context.DeletedDocumentId).ContentType;

        static void DeletePublishedSnapshotRunbookReference(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // Sets the pointer to NULL on every runbook whose published snapshot is the one being
            // deleted; runbooks pointing elsewhere are untouched. The snapshot id is passed as a
            // parameter, not concatenated into the SQL.
            queryExecutor.DbContext.Database.ExecuteNonQuery("UPDATE [Runbook] SET [PublishedRunbookSnapshotId] = NULL WHERE [PublishedRunbookSnapshotId] = @documentBeingDeleted", new CommandParameterValues
            {
                { "documentBeingDeleted", context.ReferencedDocumentId}
            });
        }

        static void DeleteProjectVariableSnaphotIfNotUsed(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // Since his function is called from both DeploymentProcess and Runbook deletion traversal
            // we need to delete the variable set only if none of the releases or runbooks is using it.
            var variableSetSnapshotId = (VariableSetIdentifier)context.ReferencingDocumentId;
            // The owner id is a release id on the release path and a runbook snapshot id on the
            // runbook path. Excluding it from both queries stops the owner being deleted from
            // counting as a user. Example: snapshot V shared by releases R1 and R2; deleting R1
            // finds R2, so V stays.
            var ownerSnapshotId = context.ReferencedDocumentId;

            // Releases store the snapshot as a legacy string id, so the typed id is converted
            // before comparing.
            var variableSetIsUsedByReleases = queryExecutor.Query<Release>().Any(x => x.Id != ownerSnapshotId.ToReleaseId() && x.ProjectVariableSetSnapshotId == variableSetSnapshotId.ToLegacyStringId());
            
            var variableSetLegacyStringId = variableSetSnapshotId.ToLegacyStringId();
            // Runbook snapshots are checked the same way through FrozenProjectVariableSetId, which
            // lets a snapshot shared between a release and a runbook survive either deletion.
            var variableSetIsUsedByRunbooks = queryExecutor.Query<RunbookSnapshot>().Where(r => r.Id != ownerSnapshotId && r.FrozenProjectVariableSetId == variableSetLegacyStringId).Any();

            // The variable set is deleted only when neither query found another user.
            if (!variableSetIsUsedByReleases && !variableSetIsUsedByRunbooks)
                queryExecutor.Delete<VariableSet, VariableSetIdentifier>(variableSetSnapshotId);
        }

        static string TeamNamesForScopedUserRoles(VetoContext context)
        {
            // The referenced documents are cast to string-keyed referencing documents to get the
            // scoped role ids. The roles are loaded with all permissions so that roles the caller
            // cannot see still appear in the message.
            var scopedUserRoles = context.QueryExecutor.AsUserWithAllPermissions().LoadMany<ScopedUserRole>(context.ReferencedDocuments.Cast<IReferencingDocument<string>>().Select(r => r.DocumentId));
            var teamIds = scopedUserRoles.Select(s => s.TeamId);
            // Teams may be system-level rather than space-level, so system context is included as
            // well as all permissions.
            var teams = context.QueryExecutor
                .IncludeSystemContext()
                .AsUserWithAllPermissions()
                .LoadMany<Team>(teamIds);
            return AsTextualList(teams.Select(t => t.Name));
        }

        /// <summary>
        /// Joins with a comma and a space; an empty input yields an empty string, leaving only the
        /// message prefix.
        /// </summary>
        static string AsTextualList(IEnumerable<string> values) => string.Join(", ", values);
        
        static string VetoVariableReference(VetoContext context, Func<IEnumerable<string>, string> message)
        {
            var owners = new List<string>();
            // Variable sets are de-duplicated by owner id, ignoring case, so a project with
            // several matching variable sets is named once.
            foreach (var (_, variableSet) in context.ReferencedDocuments
                         .Select(document => (document, variableSet: (VariableSet)document.Document))
                         .DistinctBy(a => a.variableSet.OwnerId, StringComparer.OrdinalIgnoreCase))
            {
                // The owner is tried first as a Project, then as a LibraryVariableSet. An owner
                // that is neither throws and aborts the formatting.
                INamed owner = (INamed)context.QueryExecutor.Load<Project>(variableSet.OwnerId) ??
                               context.QueryExecutor.Load<LibraryVariableSet>(variableSet.OwnerId) ??
                               throw new Exception($"Variable set owner '{variableSet.OwnerId}' was an unexpected type");

                owners.Add(owner.Name);
            }

            // The caller's function wraps the collected owner names into the final message.
            return message(owners);
        }
        
        static void DeleteFrozenRunbookProcessesNotUsedBySnapshots(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // The process id comes from the referencing document, and the snapshot being deleted
            // is excluded from the usage check.
            var runbookProcessId = (RunbookProcessIdentifier) context.ReferencingDocumentId;
            var runbookSnapshotId = context.ReferencedDocumentId;

            // Any other snapshot that freezes the same process keeps it alive.
            var processIsUsedBySnapshot = queryExecutor.Query<RunbookSnapshot>()
                .Where(r => r.Id != runbookSnapshotId && r.FrozenRunbookProcessId == runbookProcessId).Any();
            
            if (!processIsUsedBySnapshot)
            {
                queryExecutor.Delete<RunbookProcess, RunbookProcessIdentifier>(runbookProcessId);
            }
        }

        /// <summary>
        /// Non-generic veto: the optional condition sees the deleted document as a plain IDocument.
        /// No special action is passed.
        /// </summary>
        void Veto(RelationshipIdentifier relationshipIdentifier, string explanation, Func<VetoContext, string> formatter, Func<IDocument, IReferencingDocument, bool> condition = null)
        {
            AddVetoRule(new DeletionRule(relationshipIdentifier, DeletionAction.VetoDeletion, explanation, formatter, null, condition));
        }
        
        /// <summary>
        /// Generic veto: the condition sees the deleted document typed as TDocument, which lets
        /// rules such as the channel ARC check read Id directly.
        /// </summary>
        void Veto<TDocument, TKey>(RelationshipIdentifier relationshipIdentifier, string explanation, Func<VetoContext, string> formatter, Func<TDocument, IReferencingDocument, bool> condition = null) where TDocument : class, IId<TKey>
        {
            AddVetoRule(new DeletionRule<TDocument, TKey>(relationshipIdentifier, DeletionAction.VetoDeletion, explanation, formatter, null, condition));
        }

        /// <summary>
        /// The DeletionRule gets null for formatter, action and condition.
        /// </summary>
        void Delete(RelationshipIdentifier relationshipIdentifier, string explanation)
        {
            AddDeleteRule(new DeletionRule(relationshipIdentifier, DeletionAction.ImplicitlyDelete, explanation, null, null, null));
        }

        /// <summary>
        /// Special rules get no formatter or condition; only the delegate and explanation.
        /// </summary>
        void Special(RelationshipIdentifier relationshipIdentifier, string explanation, Action<IOctopusQueryExecutor, DeletionContext> deleteAction)
        {
            AddSpecialRule(new DeletionRule(relationshipIdentifier, DeletionAction.SpecialAction, explanation, null, deleteAction, null));
        }

        void AddDeleteRule(IDeletionRule rule)
        {
            // The three Add helpers each use Dictionary.Add, so a second registration of the same
            // relationship within one kind throws at construction.
            deleteRules.Add(rule.RelationshipIdentifier, rule);
        }

        void AddVetoRule(IDeletionRule rule)
        {
            vetoRules.Add(rule.RelationshipIdentifier, rule);
        }

        void AddSpecialRule(IDeletionRule rule)
        {
            specialRules.Add(rule.RelationshipIdentifier, rule);
        }

        static void RemoveUserFromTeam(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // Teams are loaded with all permissions across all space partitions, because a user
            // can belong to teams in any space or at system level.
            var team = queryExecutor
                .AsUserWithAllPermissions()
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                .Load<ConfigurableTeam, string>((string)context.ReferencingDocumentId);
            // A team that no longer exists leaves nothing to update.
            if (team is null)
                return;

            // Finds the membership by comparing the raw user id string. First throws
            // InvalidOperationException if the user is not a member, so the relationship is
            // expected to point only at teams that hold the user.
            var teamMembership = team.TeamMembers.First(x => x.UserId.Value == context.ReferencedDocumentId);
            team.RemoveTeamMember(teamMembership.UserId);
   
            // The team is saved as Team with a cascade modified event, in its space if it has one,
            // otherwise in system context.
            UpdateWithAuditEntry<Team, string>(queryExecutor, context, team);
        }

        static void RemoveEnvironmentFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            // Works on a copied list and only writes back when an override for the environment
            // exists, so projects without a match get no update and no audit event.
            var commForDestroyingProject = queryExecutor.Load<Project>((string)context.ReferencingDocumentId);
            var overrides = commForDestroyingProject.AutoDeployReleaseOverrides.ToList();
            var matchingEnvironmentId = overrides.Any(x => x.EnvironmentId.Value == context.ReferencedDocumentId);
            if (matchingEnvironmentId)
            {
                // All overrides for the environment are removed, then the project's list is
                // cleared and refilled so the stored collection matches the filtered copy.
                // Example: overrides for E1, E2, E1 become just E2.
                overrides.RemoveWhere(x => x.EnvironmentId.Value == context.ReferencedDocumentId);
                commForDestroyingProject.AutoDeployReleaseOverrides.Clear();
                commForDestroyingProject.AutoDeployReleaseOverrides.AddRange(overrides);
                UpdateWithAuditEntry<Project, string>(queryExecutor, context, commForDestroyingProject);
            }
        }

        static void RemoveReleaseFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var commForDestroyingProject = queryExecutor.Load<Project>((string)context.ReferencingDocumentId);
            var overrides = commForDestroyingProject.AutoDeployReleaseOverrides.ToList();
            // The referenced id is converted to a release id before comparing, once in the check
            // and again in the removal.
            var matchingReleaseId = overrides.Any(x => x.ReleaseId == context.ReferencedDocumentId.ToReleaseId());
            if (matchingReleaseId)
            {
                overrides.RemoveWhere(x => x.ReleaseId == context.ReferencedDocumentId.ToReleaseId());
                commForDestroyingProject.AutoDeployReleaseOverrides.Clear();
                commForDestroyingProject.AutoDeployReleaseOverrides.AddRange(overrides);
                UpdateWithAuditEntry<Project, string>(queryExecutor, context, commForDestroyingProject);
            }
        }

        static void RemoveTenantFromProjectAutoDeployReleaseOverrides(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var commForDestroyingProject = queryExecutor.Load<Project>((string)context.ReferencingDocumentId);
            var overrides = commForDestroyingProject.AutoDeployReleaseOverrides.ToList();
            // Overrides with no tenant have a null TenantId, so the null-conditional comparison is
            // false and they are always kept.
            var matchingTenantId = overrides.Any(x => x.TenantId?.Value == context.ReferencedDocumentId);
            if (matchingTenantId)
            {
                overrides.RemoveWhere(x => x.TenantId?.Value == context.ReferencedDocumentId);
                commForDestroyingProject.AutoDeployReleaseOverrides.Clear();
                commForDestroyingProject.AutoDeployReleaseOverrides.AddRange(overrides);

                UpdateWithAuditEntry<Project, string>(queryExecutor, context, commForDestroyingProject);
            }
        }

        static void RemoveEnvironmentFromProjectTrigger(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // The cast requires a string id; only triggers with a MachineFilter have environments
            // to change.
            var projectTrigger = queryExecutor.Load<ProjectTrigger>((string)context.ReferencingDocumentId);

            if (projectTrigger.Filter is not MachineFilter machineFilter) 
                return;
            
            var environmentId = context.ReferencedDocumentId.ToDeploymentEnvironmentId();
            // A trigger that does not list the environment is left unsaved.
            if (!machineFilter.EnvironmentIds.Contains(environmentId))
                return;
            
            machineFilter.EnvironmentIds.Remove(environmentId);
            // If environments remain the trigger is updated. Example: [E1, E2] minus E1 leaves
            // [E2] and an update, while [E1] minus E1 leaves nothing and the trigger is deleted
            // with an audit event.
            if (machineFilter.EnvironmentIds.Any())
            {
                UpdateWithAuditEntry<ProjectTrigger, string>(queryExecutor, context, projectTrigger);
                return;
            }

            DeleteWithAuditEntry<ProjectTrigger, string>(queryExecutor, context, projectTrigger);
        }

        static string VetoEnvironmentForScopedDeploymentActions(VetoContext context)
        {
            // Only the first five deployment processes are examined, so at most five projects are
            // named even when more are scoped to the environment.
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>().Take(5).Select(deploymentProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId.Value);
                // The environment id is converted to the id-or-name form used by action
                // environment lists before matching.
                var potentialEnvironmentIdOrName = context.DeletedDocumentId.ToDeploymentEnvironmentIdOrName();
                // Each entry is the project name followed by the enabled actions scoped to the
                // environment, in parentheses.
                return project.Name + " (" + string.Join(", ", deploymentProcess.AllEnabledActions.Where(a => a.Environments.Contains(potentialEnvironmentIdOrName))) + ")";
            });
            return "There are currently one or more deployment steps scoped to this environment. These must be removed before this environment can be deleted. " +
                "The following projects have steps scoped to this environment: " + AsTextualList(projectNames);
        }
        
        static string VetoEnvironmentForScopedRunbookActions(VetoContext context)
        {
            // Runbook counterpart: also capped at five processes, and each entry is
            // "project:runbook" so runbooks with the same name in different projects can be told
            // apart.
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<RunbookProcess>().Take(5).Select(runbookProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(runbookProcess.ProjectId.Value);
                // The runbook is loaded through a RunbookDatabaseId built from the process's
                // RunbookId; LoadRequired means a missing project or runbook fails the formatting.
                var runbook = context.QueryExecutor.LoadRequired<Runbook, RunbookIdentifier>(new RunbookDatabaseId(runbookProcess.RunbookId));
                var potentialEnvironmentIdOrName = context.DeletedDocumentId.ToDeploymentEnvironmentIdOrName();
                return $"{project.Name}:{runbook.Name} ({string.Join(", ", runbookProcess.AllEnabledActions.Where(a => a.Environments.Contains(potentialEnvironmentIdOrName)))})";
            });
            return "There are currently one or more runbook steps scoped to this environment. These must be removed before this environment can be deleted. " +
                "The following runbooks have steps scoped to this environment: " + AsTextualList(projectNames);
        }   
        
        static string VetoWorkerPoolForScopedDeploymentActions(VetoContext context)
        {
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>().Take(5).Select(deploymentProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId.Value);

                // An action matches when its worker pool id-or-name value equals the deleted pool
                // id. Actions with no pool give null, which never equals the id.
                return project.Name + " (" + string.Join(", ", deploymentProcess.AllEnabledActions.Where(a => context.DeletedDocumentId.Equals(a.WorkerPoolIdOrName?.Value))) + ")";
            });
            return "There are currently one or more deployment steps scoped to this worker pool. These must be removed before this pool can be deleted. " +
                "The following projects have steps scoped to this pool: " + AsTextualList(projectNames);
        }

        static string VetoWorkerPoolForScopedRunbookActions(VetoContext context)
        {
            // Runbook worker-pool counterpart, with the same five-process cap and
            // "project:runbook" naming.
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<RunbookProcess>().Take(5).Select(runbookProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(runbookProcess.ProjectId.Value);
                var runbook = context.QueryExecutor.LoadRequired<Runbook, RunbookIdentifier>(new RunbookDatabaseId(runbookProcess.RunbookId));
                return $"{project.Name}:{runbook.Name} ({string.Join(", ", runbookProcess.AllEnabledActions.Where(a => context.DeletedDocumentId.Equals(a.WorkerPoolIdOrName?.Value)))})";
            });
            return "There are currently one or more runbook steps scoped to this worker pool. These must be removed before this pool can be deleted. " +
                "The following runbooks have steps scoped to this pool: " + AsTextualList(projectNames);
        }

        static string VetoTeamsUsedInDeploymentActions(VetoContext context)
        {
            // Unlike the environment and worker pool formatters, there is no cap: every
            // referencing deployment process is listed with its steps that use the team.
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<DeploymentProcess>().Select(deploymentProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId.Value);
                var enabledSteps = GetStepsUsingTeam(context, deploymentProcess);

                return project.Name + " in steps: (" + string.Join(", ", enabledSteps) + ")";
            });
            return "There are currently one or more deployment steps that make use of this team. The reference to the team will need to be deleted first. " +
                "The following projects and steps reference this team: " + AsTextualList(projectNames);
        }

        static string VetoTeamsUsedInRunbookActions(VetoContext context)
        {
            // Runbook counterpart, also without a cap.
            var projectNames = context.ReferencedDocuments.Select(x => x.Document).OfType<RunbookProcess>().Select(runbookProcess =>
            {
                var project = context.QueryExecutor.LoadRequired<Project>(runbookProcess.ProjectId.Value);
                var runbook = context.QueryExecutor.LoadRequired<Runbook, RunbookIdentifier>(new RunbookDatabaseId(runbookProcess.RunbookId));
                var enabledSteps = GetStepsUsingTeam(context, runbookProcess);

                return $"{project.Name}:{runbook.Name} in steps: ({string.Join(", ", enabledSteps)})";
            });
            return "There are currently one or more runbook steps that make use of this team. The reference to the team will need to be deleted first. " +
                "The following runbooks and steps reference this team: " + AsTextualList(projectNames);
        }

        static string GetSubscriptionsUsedByTeam(VetoContext context)
        {
            // Only Subscription documents among the referenced documents are named; other document
            // types are ignored.
            var subscriptionNames = context.ReferencedDocuments.Select(x => x.Document)
                .OfType<Subscription>()
                .Select(subscription => subscription.Name);

            return "There are currently one or more subscriptions that refer to this team. The reference to the team will need to be removed first. " +
                "The following subscriptions reference this team: " + AsTextualList(subscriptionNames);
        }

        static IEnumerable<DeploymentAction> GetStepsUsingTeam(VetoContext context, IProcess process)
        {
            // Only email actions are checked: one matches when its To, CC or Bcc team property
            // exists, has a value, and that value contains the deleted team's id. Every other
            // action type returns false.
            return process.AllEnabledActions.Where(a =>
            {
                if (a.ActionType == Action.Email.ActionTypeName)
                    return ((a.Properties.ContainsKey(Action.Email.ToTeamIds) &&
                            a.Properties[Action.Email.ToTeamIds].HasValue &&
                            a.Properties[Action.Email.ToTeamIds].Value.Contains(context.DeletedDocumentId)) ||
                           (a.Properties.ContainsKey(Action.Email.CCTeamIds) &&
                            a.Properties[Action.Email.CCTeamIds].HasValue &&
                            a.Properties[Action.Email.CCTeamIds].Value.Contains(context.DeletedDocumentId)) ||
                           (a.Properties.ContainsKey(Action.Email.BccTeamIds) &&
                            a.Properties[Action.Email.BccTeamIds].HasValue &&
                            a.Properties[Action.Email.BccTeamIds].Value.Contains(context.DeletedDocumentId)));

                return false;
            });
        }

        static void RemoveChannelFromDeploymentActions(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // A missing process leaves nothing to do. Frozen processes are snapshots held by
            // releases and are not rewritten.
            var deploymentProcess = LoadReferencingDocument<DeploymentProcess, DeploymentProcessIdentifier>(queryExecutor, context);
            if (deploymentProcess == null || deploymentProcess.IsFrozen)
                return;

            for (var index = 0; index < deploymentProcess.Steps.Count; index++)
            {
                var deploymentStep = deploymentProcess.Steps[index];
                for (var actionIndex = 0; actionIndex < deploymentStep.Actions.Count; actionIndex++)
                {
                    var deploymentAction = deploymentStep.Actions[actionIndex];
                    // Actions with no channel apply to all channels and are left alone.
                    if (deploymentAction.Channels.Count == 0)
                        continue;

                    var channelId = context.ReferencedDocumentId.ToChannelIdOrName();
                    // Actions that never listed the channel, or still list another channel, are
                    // kept. Example: channels [A, B] minus A leaves [B] and the action stays,
                    // while [A] minus A leaves none and the action is removed.
                    var hasBeenRemoved = deploymentAction.Channels.Remove(channelId);
                    if (!hasBeenRemoved || deploymentAction.Channels.Count > 0)
                        continue;

                    deploymentStep.Actions.RemoveAt(actionIndex);
                    // Stepping the index back after RemoveAt keeps the loop from skipping the
                    // action that moved into the removed slot.
                    actionIndex--;
                }

                // If we have removed all the actions we should remove the step too
                if (deploymentStep.Actions.Count != 0)
                    continue;
                // The step is looked up by index and removed through the process, and the index
                // steps back for the same reason as the action loop.
                var step = deploymentProcess.Steps.ElementAt(index);
                deploymentProcess.RemoveStep(step);
                index--;
            }
            // The process is saved with an audit event even when no action referenced the channel.
            UpdateWithAuditEntry<DeploymentProcess, DeploymentProcessIdentifier>(queryExecutor, context, deploymentProcess);
            // Runs after the save so that channel rules are checked against the process as it now
            // stands.
            RemoveChannelRulesAndActionsReferencingRemovedSteps(queryExecutor, context, deploymentProcess);
        }

        static void RemoveChannelRulesAndActionsReferencingRemovedSteps(IOctopusQueryExecutor queryExecutor, DeletionContext context, DeploymentProcess deploymentProcess)
        {
            // Package references may name an action by id or by name, so both forms of every
            // remaining action are collected.
            var allActionIds = new HashSet<DeploymentActionId>(deploymentProcess.GetAllResolvedActions().Select(a => a.Id.ToDeploymentActionId()));
            var allActionNames = new HashSet<DeploymentActionIdOrName>(deploymentProcess.GetAllResolvedActions().Select(a => a.Name.ToDeploymentActionIdOrName()));

            var projectId = deploymentProcess.ProjectId;
            // Only channels of the same project are checked; the channel being deleted is skipped
            // below.
            var channels = queryExecutor.Query<Channel>().Where(c => c.ProjectId == projectId).ToList();
            // The project is loaded lazily, only when an audit event needs its name.
            var project = new Lazy<Project>(() => queryExecutor.LoadRequired<Project>(deploymentProcess.ProjectId.Value));

            foreach (var channel in channels.Where(channel => channel.Id != context.ReferencedDocumentId))
            {
                var rulesModified = 0;
                foreach (var rule in channel.Rules.ToArray())
                {
                    // Drops package references whose action id matches neither a remaining id nor
                    // a remaining name. The rules are iterated over a copy so removing a rule does
                    // not disturb the loop.
                    rulesModified += rule.DeploymentActionPackages.RemoveWhere(x => !allActionIds.Contains(x.DeploymentActionId.Value.ToDeploymentActionId()) && !allActionNames.Contains(x.DeploymentActionId));

                    // A rule left with no package references is removed from the channel.
                    if (rule.DeploymentActionPackages.Count == 0)
                        channel.Rules.Remove(rule);
                }
                // The channel gets an audit event and an update only when at least one package
                // reference was removed.
                if (rulesModified > 0)
                {
                    var auditEvent = Event.Build(EventCategory.Modified, channel.SpaceId)
                        .Append("Rules and Rule Steps removed for channel ")
                        .AppendReference(channel.Name, channel.Id)
                        .Append(" on project ")
                        .AppendReference(project.Value.Name, deploymentProcess.ProjectId.Value)
                        .Append(" due to referenced steps being removed.")
                        .ForModel(channel);
                    context.EventStore.Store(auditEvent);
                    queryExecutor.Update(channel);
                }
            }
        }

        static void RemoveClonedProjectIdsFromReferencingProjects(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // A missing project is skipped; otherwise its cloned-from reference is set to null and
            // saved with an audit event.
            var project = LoadReferencingDocument<Project, string>(queryExecutor, context);
            if (project == null)
                return;
            project.ChangeClonedFromProjectId(null);
            UpdateWithAuditEntry<Project, string>(queryExecutor, context, project);
        }

        static void RemoveScopedUserRole(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // Loaded with all permissions across all space partitions, as scoped roles may live in
            // any space. The deletion itself goes through the caller's executor, narrowed to the
            // role's space if it has one.
            var scopedUserRole = LoadReferencingDocument<ScopedUserRole, string>(queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()), context);
            if (scopedUserRole == null)
                return;
            DeleteWithAuditEntry<ScopedUserRole, string>(queryExecutor, context, scopedUserRole);
        }

        static void RemoveProjectFromTenant(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // The tenant stays; only its connection to the deleted project is removed.
            var tenant = LoadReferencingDocument<Tenant, string>(queryExecutor, context);
            if (tenant == null)
                return;
            tenant.DisconnectProject(context.ReferencedDocumentId.ToProjectId());
            UpdateWithAuditEntry<Tenant, string>(queryExecutor, context, tenant);
        }

        static void RemoveEnvironmentFromTenant(IOctopusQueryExecutor queryExecutor, DeletionContext context)
        {
            // The environment is removed from the tenant's connections for every project, not one.
            var tenant = LoadReferencingDocument<Tenant, string>(queryExecutor, context);
            if (tenant == null)
                return;
            tenant.DisconnectEnvironmentFromAllProjects(context.ReferencedDocumentId.ToDeploymentEnvironmentId());
            UpdateWithAuditEntry<Tenant, string>(queryExecutor, context, tenant);
        }

        static void RemoveVariableScope(IOctopusQueryExecutor queryExecutor, DeletionContext context, ScopeField field)
        {
            // Missing or frozen variable sets are skipped, so snapshots keep their original
            // scopes.
            var variableSet = LoadReferencingDocument<VariableSet, VariableSetIdentifier>(queryExecutor, context);
            if (variableSet == null || variableSet.IsFrozen)
                return;

            // Removes scope values of the given field that equal the deleted document id, then
            // bumps the version so the changed set is seen as a new revision.
            variableSet.RemoveScopeFieldsReferencing(field, context.ReferencedDocumentId);
            variableSet.IncrementVersion();

            // Tenant and library variable set owners are saved without an audit event; every other
            // owner type gets a cascade modified event.
            switch (variableSet.OwnerType)
            {
                case VariableSetOwnerType.Tenant:
                case VariableSetOwnerType.LibraryVariableSet:
                    UpdateWithoutAuditEntry<VariableSet, VariableSetIdentifier>(queryExecutor, context, variableSet);
                    break;
                default:
                    UpdateWithAuditEntry<VariableSet, VariableSetIdentifier>(queryExecutor, context, variableSet);
                    break;
            }
        }

        static void RemoveProjectFromDeploymentFreezeWhenDeleted(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            // The referencing id is converted through its string form; a null result means it is
            // not a freeze id and nothing is changed.
            var deploymentFreezeId = context.ReferencingDocumentId.ToString().ToDeploymentFreezeId();
            if (deploymentFreezeId is null) return;
            var deploymentFreeze = queryExecutor.Load<DeploymentFreeze, DeploymentFreezeId>(deploymentFreezeId);
            // Removes the project's key from the project-environment scope and every
            // tenant-project-environment entry for that project.
            deploymentFreeze.ProjectEnvironmentScope.Remove(context.ReferencedDocumentId.ToProjectId());
            deploymentFreeze.TenantProjectEnvironmentScope.RemoveWhere(tpe =>
                tpe.ProjectId == context.ReferencedDocumentId.ToProjectId());
            UpdateWithAuditEntry<DeploymentFreeze, DeploymentFreezeId>(queryExecutor, context, deploymentFreeze);
        }

        static void RemoveTenantFromDeploymentFreezeWhenDeleted(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var deploymentFreezeId = context.ReferencingDocumentId.ToString().ToDeploymentFreezeId();
            if (deploymentFreezeId is null) return;
            var deploymentFreeze = queryExecutor.Load<DeploymentFreeze, DeploymentFreezeId>(deploymentFreezeId);
            // Only tenant-scoped entries for the tenant are removed; project-environment scope has
            // no tenant and is left as is.
            deploymentFreeze.TenantProjectEnvironmentScope.RemoveWhere(tpe =>
                tpe.TenantId == context.ReferencedDocumentId.ToTenantId());
            UpdateWithAuditEntry<DeploymentFreeze, DeploymentFreezeId>(queryExecutor, context, deploymentFreeze);
        }

        void RemoveEnvironmentFromDeploymentFreezeWhenDeleted(IOctopusQueryExecutor queryExecutor,
            DeletionContext context)
        {
            var deploymentFreezeId = context.ReferencingDocumentId.ToString().ToDeploymentFreezeId();
            if (deploymentFreezeId is null) return;
            var deploymentFreeze = queryExecutor.Load<DeploymentFreeze, DeploymentFreezeId>(deploymentFreezeId);
            // The environment is removed from each project's list, and a project whose list
            // becomes empty is dropped from the scope.
            foreach (var kv in deploymentFreeze.ProjectEnvironmentScope)
            {
                kv.Value.Remove(context.ReferencedDocumentId.ToDeploymentEnvironmentId());
                if (kv.Value.IsNullOrEmpty())
                    deploymentFreeze.ProjectEnvironmentScope.Remove(kv.Key);
            }

            // Tenant-project-environment entries for the environment are removed as well, then the
            // freeze is saved with an audit event.
            deploymentFreeze.TenantProjectEnvironmentScope.RemoveWhere(x =>
                x.EnvironmentId == context.ReferencedDocumentId.ToDeploymentEnvironmentId());
            UpdateWithAuditEntry<DeploymentFreeze, DeploymentFreezeId>(queryExecutor, context, deploymentFreeze);
        }

        void RemoveEnvironmentFromRunbookWhenDeleted(IOctopusQueryExecutor queryExecutor,
                                                DeletionContext context)
        {
            // A missing runbook is skipped.
            var runbook = LoadReferencingDocument<Runbook, RunbookIdentifier>(queryExecutor, context);
            if (runbook == null)
                return;

            // Environments are compared by their string value against the deleted id.
            runbook.Environments.RemoveWhere(e => e.Value == context.ReferencedDocumentId.ToString());
            UpdateWithAuditEntry<Runbook, RunbookIdentifier>(queryExecutor, context, runbook);
        }

        static void RemoveFromCollection<TOwningDocument, TOwningId, TReferenceId>(
            IOctopusQueryExecutor queryExecutor,
            DeletionContext context,
            Func<TOwningDocument, ReferenceCollection<TReferenceId>> collectionSelector)
            where TOwningDocument : class, IId<TOwningId>, IMayHaveSpace
            where TOwningId : class
            where TReferenceId : CaseInsensitiveStringTinyType
        {
            // Loads the owning document by the referencing id, drops the referenced id from the
            // chosen collection and saves with an audit event. A missing document is skipped.
            var document = LoadReferencingDocument<TOwningDocument, TOwningId>(queryExecutor, context);
            if (document == null) return;
            var collection = collectionSelector(document);
            // The raw id string is wrapped in the collection's tiny type. The type is a
            // case-insensitive string tiny type, so removal presumably ignores case.
            var idToRemove = TinyType<string>.Create<TReferenceId>(context.ReferencedDocumentId);
            collection.Remove(idToRemove);
            UpdateWithAuditEntry<TOwningDocument, TOwningId>(queryExecutor, context, document);
        }

        /// <summary>
        /// The three lookups return false and a null rule when the relationship has no rule of that
        /// kind; one relationship may succeed in more than one lookup.
        /// </summary>
        public bool TryGetDeleteRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule rule)
        {
            return deleteRules.TryGetValue(relationshipIdentifier, out rule);
        }

        public bool TryGetVetoRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule rule)
        {
            return vetoRules.TryGetValue(relationshipIdentifier, out rule);
        }

        public bool TryGetSpecialRule(RelationshipIdentifier relationshipIdentifier, out IDeletionRule rule)
        {
            return specialRules.TryGetValue(relationshipIdentifier, out rule);
        }

        static TDocument LoadReferencingDocument<TDocument, TKey>(IReadQueryExecutor queryExecutor,
                                                                  DeletionContext context) where TDocument : class, IId<TKey>
        {
            // The referencing id is cast straight to TKey, so a key of another runtime type throws
            // InvalidCastException.
            return queryExecutor.Load<TDocument, TKey>((TKey)context.ReferencingDocumentId);
        }

        static void DeleteWithAuditEntry<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, DeletionContext context, TDocument owner) where TDocument : class, IId<TKey>, IMayHaveSpace
        {
            // Documents with a space are deleted through a space-scoped executor; documents
            // without one use the executor as given, not system context.
            var executor = owner.SpaceId != null
                ? queryExecutor.ForSpace(owner.SpaceId)
                : queryExecutor;
            // The cascade deleted event is stored before the delete runs, so a failing delete can
            // leave the event recorded.
            context.EventStore.Store<TDocument, TKey>(CascadeDeleteEventBuilder.BuildDeletedEventFromCascadeDelete<TDocument, TKey>(context, owner));
            executor.Delete(owner);
        }

        static void UpdateWithAuditEntry<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, DeletionContext context, TDocument owner) where TDocument : class, IId<TKey>
        {
            // The save is scoped to the document's space when it has one, otherwise to system
            // context. The modified event is stored before the update.
            var executor = owner is IMayHaveSpace mayHaveSpace && mayHaveSpace.SpaceId != null
                ? queryExecutor.ForSpace(mayHaveSpace.SpaceId)
                : queryExecutor.ForSystemContext();
            context.EventStore.Store<TDocument, TKey>(CascadeDeleteEventBuilder.BuildModifiedEventFromCascadeDelete<TDocument>(context, owner));
            executor.Update(owner);
        }

        static void UpdateWithoutAuditEntry<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, DeletionContext context, TDocument owner) where TDocument : class, IId<TKey>
        {
            // Same executor choice as the audited update, but no event is stored.
            var executor = owner is IMayHaveSpace mayHaveSpace && mayHaveSpace.SpaceId != null
                ? queryExecutor.ForSpace(mayHaveSpace.SpaceId)
                : queryExecutor.ForSystemContext();
            executor.Update(owner);
        }
    }
}
