/*
 * Builds a fixed registry, once per process, that gives each relationship between stored documents
 * one deletion rule. A rule may veto the deletion with a message built from the referencing
 * documents. It may instead delete the referencing document along with the referenced one, or run
 * a special action that edits the referencing document. Veto, Delete and Special each build one
 * rule and pass it to AddRule, which stores it in an ordered list and in a dictionary keyed by
 * relationship. GetRule reads that dictionary. The special actions load the referencing document
 * from the context's transaction and remove the deleted document's id from a collection inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Client.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Persistence.Deletion
{
    public static class DeletionRules
    {
        /// <summary>
        /// Keeps every registered rule in the order the static constructor registers it.
        /// </summary>
        static readonly List<DeletionRule> AllRules = new List<DeletionRule>();
        /// <summary>
        /// Holds the same rules as the list, keyed by relationship, and is the only store GetRule
        /// reads. Keys are unique because AddRule uses Dictionary.Add, which throws on a repeated
        /// key.
        /// </summary>
        static readonly Dictionary<RelationshipIdentifier, DeletionRule> RulesById = new Dictionary<RelationshipIdentifier, DeletionRule>();

        /// <summary>
        /// Runs once, before the class is first used, and registers one rule per call. Registering
        /// a relationship twice would make this constructor throw, and every later use of the class
        /// would then fail with a type initialization error. Call order only affects the order of
        /// AllRules.
        /// </summary>
        static DeletionRules()
        {
            Delete(RelationshipIdentifier.ApiKeyToUser,
                "All API keys belonging to a user will be deleted when the user is deleted.");

            Delete(RelationshipIdentifier.ArtifactToEnvironment,
                "All artifacts associated with an environment will be deleted when the environment is deleted.");

            Delete(RelationshipIdentifier.ArtifactToProject,
                "All artifacts associated with a project will be deleted when the project is deleted.");

            Delete(RelationshipIdentifier.ArtifactToRelatedDocuments,
                "All artifacts will be deleted when their associated document is deleted.");

            // Removes the environment's id from each dashboard configuration's included list, and
            // keeps the configuration even if that list ends up empty.
            Special(RelationshipIdentifier.DashboardConfigurationToEnvironment,
                "The environment will be removed from any dashboard configurations",
                context => RemoveFromCollection<DashboardConfiguration>(context, dc => dc.IncludedEnvironmentIds));

            Special(RelationshipIdentifier.DashboardConfigurationToProject,
                "The project will be removed from any dashboard configurations",
                context => RemoveFromCollection<DashboardConfiguration>(context, dc => dc.IncludedProjectIds));

            Delete(RelationshipIdentifier.DeploymentToEnvironment,
                "All deployments to a given environment are deleted when the environment is deleted.");

            Delete(RelationshipIdentifier.DeploymentToProject,
                "All deployments for a project are deleted when the project is deleted.");

            Delete(RelationshipIdentifier.DeploymentToRelease,
                "All deployments for a release are deleted when the release is deleted.");

            Delete(RelationshipIdentifier.DeploymentToTask,
                "The deployment task is deleted when the deployment is deleted.");

            Delete(RelationshipIdentifier.DeploymentToVariableSet,
                "The manifest variable set for a deployment will be deleted when the deployment is deleted.");

            Delete(RelationshipIdentifier.DeploymentProcessToProject,
                "The deployment process of a project is automatically deleted.");

            // Unlike the dashboard rules, this one can also drop whole actions and steps;
            // RemoveDeploymentActions shows the details.
            Special(RelationshipIdentifier.DeploymentProcessToEnvironment,
                "Deployment process steps and actions that are scoped to an environment will be deleted if the environment is deleted.",
                RemoveDeploymentActions);

            // The formatter ignores the references it receives and always returns the same
            // sentence, so the message names no deployment process.
            Veto(RelationshipIdentifier.DeploymentProcessToManualStepResponsibleTeam,
                "Teams that are responsible for one or more manual deployment steps cannot be deleted. You will need to remove the team from the list of teams responsible for completing any manual step.",
                references =>
                    "The team is currently responsible for completing manual steps in one or more deployment processes.");

            Veto(RelationshipIdentifier.CurrentDeploymentProcessToStepTemplate,
                "Steps templates that are used in a current deployment process can't be deleted. Remove the steps based on this template before deleting the template.",
                references =>
                    "The step template is currently used in one or more deployment processes.");

            Delete(RelationshipIdentifier.InterruptionToProject,
                "When a project is deleted, any interruptions for the project will also be deleted.");

            Delete(RelationshipIdentifier.InterruptionToEnvironment,
                "When an environment is deleted, any interruptions for the environment will also be deleted.");
            
            Delete(RelationshipIdentifier.InterruptionToTask,
                "When a task is deleted, any interruptions for the task will also be deleted.");

            // The message lists the DocumentName of each referencing document, joined by a comma
            // and a space. For example, projects named A and B give "...in the following projects:
            // A, B".
            Veto(RelationshipIdentifier.ProjectToLibraryVariableSet,
                "Library variable sets included in projects cannot be deleted. You will need to remove the variable set from projects that use it before deleting the variable set.",
                references =>
                    "The variable set is included in the following projects: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.MachineToEnvironment,
                "Environments that contain machines cannot be deleted. You will need to move any machines in this environment to a new environment, or delete them, before deleting this environment.",
                references =>
                    "The environment currently has one or more machines assigned to it. These must be moved to a different environment or deleted before this environment can be deleted. The environment contains the following machines: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.MachineToAccount,
                "Accounts in use by machines cannot be deleted. You will need to move any machines using this account to a different one, or delete them, before deleting this account.",
                references =>
                    "The account currently has one or more machines using it. These must be moved to a different account or deleted before this account can be deleted. The account is used by the following machines: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ProjectToProjectGroup,
                "Project groups that contain projects cannot be deleted. You will need to assign any projects in this project group to another project group before deleting the project group.",
                references => "The project group cannot be deleted as it currently contains one or more projects.");

            Veto(RelationshipIdentifier.ProjectGroupToEnvironment,
                "Environments that are being used by a project group cannot be deleted. You will need to edit any project groups that reference this environment, and remove the environment from the list of environments that the project group can deploy to.",
                references =>
                    "You will need to edit the following project groups and remove this environment from the list of environments, before you can delete this environment. The environment is currently referenced by the following project groups: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.LifecycleToRetentionPolicy,
                "Retention policies that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this retention policy.",
                references =>
                    "This retention policy cannot be deleted because it is being used by the following lifecycles: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.LifecycleToEnvironment,
                "Environments that are being used by a lifecycle cannot be deleted. You will need to edit any lifecycles that use this environment.",
                references =>
                    "This environment cannot be deleted because it is being used by the following lifecycles: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.ProjectToLifecycle,
                "Lifecycles that are being used by a project cannot be deleted. You will need to edit any projects that use this lifecycle.",
                references =>
                    "This lifecycle cannot be deleted because it is being used by the following projects: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Delete(RelationshipIdentifier.ReleaseToProject,
                "Any releases for a project will be deleted when the project is deleted.");

            Veto(RelationshipIdentifier.TeamToEnvironment,
                "Environments that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this environment.",
                references =>
                    "This environment cannot be deleted because it restricts permissions for the following teams: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            Veto(RelationshipIdentifier.TeamToProject,
                "Projects that limit the permission of a team cannot be deleted, as this might implicitly expand the permissions for the team. You will need to edit or delete any teams that have permissions specifically in this project.",
                references =>
                    "This project cannot be deleted because it restricts permissions for the following teams: " +
                    string.Join(", ", references.Select(r => r.DocumentName)));

            // Only the user's id is taken out of each team's member list; a team whose last member
            // is removed stays in place.
            Special(RelationshipIdentifier.TeamToMember,
                "The user will be removed from any teams they are in.",
                context => RemoveFromCollection<Team>(context, team => team.MemberUserIds));

            Delete(RelationshipIdentifier.VariableSetToProject,
                "A variable set will be deleted when its owner is deleted.");

            Delete(RelationshipIdentifier.VariableSetToLibrary,
                "A variable set will be deleted when its owner is deleted.");

            // For a variable with no environment scope, the selector returns a new empty
            // collection, so the removal finds nothing and the variable is kept. A variable scoped
            // to E1 and E2 loses only E1. A variable scoped only to E1 is removed from the set
            // when E1 is deleted.
            Special(RelationshipIdentifier.VariableSetToEnvironment,
                "Variables will be removed if they are scoped to an environment and the environment is deleted.",
                context =>
                    RemoveFromChildCollection<VariableSet, VariableDeclaration>(context, vs => vs.Variables,
                        v => v.Scope.ContainsKey(ScopeField.Environment) ? v.Scope[ScopeField.Environment] : new ReferenceCollection()));

            // Works like the environment rule above, using the machine scope instead. Variables
            // scoped to other machines, or to no machine, are kept.
            Special(RelationshipIdentifier.VariableSetToMachine,
                "Variables will be removed if they are scoped to a machine and the machine is deleted.",
                context =>
                    RemoveFromChildCollection<VariableSet, VariableDeclaration>(context, vs => vs.Variables,
                        v => v.Scope.ContainsKey(ScopeField.Machine) ? v.Scope[ScopeField.Machine] : new ReferenceCollection()));

            // Like every Delete rule, this one carries only an explanation, with no formatter or
            // action.
            Delete(RelationshipIdentifier.TaskToActivityLog,
                "The activity log for a task is deleted when the task is deleted.");
        }

        /// <summary>
        /// A veto rule carries a formatter that turns the referencing documents into a message, and
        /// no delete action.
        /// </summary>
        static void Veto(RelationshipIdentifier relationshipIdentifier, string explanation,
            Func<IEnumerable<ReferencingDocument>, string> formatter)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.VetoDeletion, explanation, formatter, null));
        }

        /// <summary>
        /// An implicit-delete rule carries neither a formatter nor an action; only its
        /// DeletionAction tells callers what to do.
        /// </summary>
        static void Delete(RelationshipIdentifier relationshipIdentifier, string explanation)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.ImplicitlyDelete, explanation, null, null));
        }

        /// <summary>
        /// A special rule carries the action to run against the deletion context, and no formatter.
        /// </summary>
        static void Special(RelationshipIdentifier relationshipIdentifier, string explanation,
            Action<DeletionContext> deleteAction)
        {
            AddRule(new DeletionRule(relationshipIdentifier, DeletionAction.SpecialAction, explanation, null, deleteAction));
        }

        /// <summary>
        /// Adds to the list first; if the dictionary add then throws for a repeated relationship,
        /// the rule has already been appended to AllRules.
        /// </summary>
        static void AddRule(DeletionRule rule)
        {
            AllRules.Add(rule);
            RulesById.Add(rule.RelationshipIdentifier, rule);
        }

        /// <summary>
        /// Loads the referencing deployment process and takes the deleted environment off every
        /// action scoped to it. An action left with no environments is removed, and then a step
        /// left with no actions is removed. For example, if step S has A1 scoped to E1 and A2
        /// scoped to E1 and E2, deleting E1 removes A1. A2 keeps E2, and S stays.
        /// </summary>
        static void RemoveDeploymentActions(DeletionContext context)
        {
            var deploymentProcess = context.Transaction.Load<DeploymentProcess>(context.ReferencingDocumentId);

            if (deploymentProcess.IsFrozen) return; // already deleted

            // Steps.Count is read on every pass because steps can be removed inside the loop.
            for (var stepIndex = 0; stepIndex < deploymentProcess.Steps.Count; stepIndex++)
            {
                var step = deploymentProcess.Steps[stepIndex];
                for (var actionIndex = 0; actionIndex < step.Actions.Count; actionIndex++)
                {
                    // An action that starts with no environments is skipped, so this rule never
                    // removes it.
                    var deploymentAction = step.Actions[actionIndex];

                    // Sanity check
                    if (deploymentAction.Environments.Count == 0) continue;

                    // Remove the referenced environment from the deployment action
                    if (!deploymentAction.Environments.Remove(context.ReferencedDocumentId))
                    {
                        // That action isn't targeted to this environment
                        continue;
                    }

                    // If that was the last environment, remove the action
                    if (deploymentAction.Environments.Count <= 0)
                    {
                        // After RemoveAt the next action moves into this index. Stepping back
                        // makes the loop's increment revisit it; without that, the following
                        // action would be skipped.
                        step.Actions.RemoveAt(actionIndex);
                        actionIndex--;
                    }
                }

                // If that was the last action in the step, remove the step
                if (step.Actions.Count == 0)
                {
                    // Removes a step only when its action list is empty at this point. The same
                    // index step-back keeps the following step from being skipped.
                    deploymentProcess.Steps.RemoveAt(stepIndex);
                    stepIndex--;
                }
            }
        }

        /// <summary>
        /// Removes the deleted id from a reference collection inside each child item of the owning
        /// document. A child is dropped only when this removal empties its collection. A child that
        /// is null-selected, already empty, or lacks the id is left alone.
        /// </summary>
        static void RemoveFromChildCollection<TOwningDocument, TChild>(DeletionContext context,
            Func<TOwningDocument, IList<TChild>> collectionSelector,
            Func<TChild, ReferenceCollection> childCollectionSelector)
            where TOwningDocument : class, IId
        {
            // The frozen check applies only when the owner implements IHaveSnapshots; other owners
            // are always edited.
            var owner = context.Transaction.Load<TOwningDocument>(context.ReferencingDocumentId);
            var snapshot = owner as IHaveSnapshots;
            if (snapshot != null && snapshot.IsFrozen) return; // already deleted

            // The list is changed in place on the loaded owner, so the edit happens inside the
            // context's transaction.
            var collection = collectionSelector(owner);
            for (int i = 0; i < collection.Count; i++)
            {
                TChild child = collection[i];
                var childCollection = childCollectionSelector(child);
                // Count is checked only after a successful removal, so a child whose collection
                // was already empty is never removed here.
                if (childCollection != null && childCollection.Remove(context.ReferencedDocumentId))
                {
                    if (childCollection.Count <= 0)
                    {
                        // Stepping the index back makes the loop revisit this position, which now
                        // holds the next child.
                        collection.RemoveAt(i);
                        i--;
                    }
                }
            }
        }

        /// <summary>
        /// Removes the deleted id from one reference collection of the owning document and keeps
        /// the owner however few entries remain. Unlike RemoveFromChildCollection and
        /// RemoveDeploymentActions, it does no frozen check before editing.
        /// </summary>
        static void RemoveFromCollection<TOwningDocument>(DeletionContext context,
            Func<TOwningDocument, ReferenceCollection> collectionSelector)
            where TOwningDocument : class, IId
        {
            var owner = context.Transaction.Load<TOwningDocument>(context.ReferencingDocumentId);

            var collection = collectionSelector(owner);

            // The result of Remove is not checked, so an owner that never held the id is treated
            // the same as one that did.
            collection.Remove(context.ReferencedDocumentId);
        }

        /// <summary>
        /// Returns the single rule registered for the relationship. When none was registered, it
        /// throws a plain Exception whose message names the relationship, so every relationship
        /// that callers pass in must have been registered by the static constructor.
        /// </summary>
        public static DeletionRule GetRule(RelationshipIdentifier relationshipIdentifier)
        {
            DeletionRule rule;
            if (!RulesById.TryGetValue(relationshipIdentifier, out rule))
            {
                throw new Exception("The deletion rule for the relationship " + relationshipIdentifier +
                                    " has not been defined.");
            }
            return rule;
        }
    }
}
