/*
 * Checks every step in a project's stored deployment process that references a step template,
 * adding an error to the response for each step whose template id and version cannot be found. It
 * loads the process as system runner and keeps only the actions that carry a template id. It then
 * builds one lookup of id, version and action type from both current templates and stored older
 * template versions, and matches each action against that lookup. Projects without an Id, and
 * processes with no template-based actions, add no errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Persistence.Git.Compatibility
{
    class StepUsingActionTemplateInDeploymentProcessIsFoundRule : IProjectVersionControlCompatibilityRule
    {
        readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;

        public StepUsingActionTemplateInDeploymentProcessIsFoundRule(
            IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IReadOnlyDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore)
        {
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        }

        public async Task CheckCompatibility(Project project, GetProjectGitCompatibilityResponse compatibilityResponse, CancellationToken cancellationToken)
        {
            if (project.Id == null)
            {
                // Bail out if there's no Id, can't look anything up based on Id
                return;
            }

            // The deployment process id is derived from the project id rather than stored on the
            // project.
            var processFromDatabase = await LoadFromDatabase(project.Id.ToProjectId(), cancellationToken);
            // Each action is paired with its template id, and only pairs with a non-null id are
            // kept, which is why the null-forgiving operator below holds.
            var actions = processFromDatabase.AllActions.Select(x => new {Action = x, ActionTemplateId = x.GetActionTemplateId()}).Where(x => x.ActionTemplateId is not null).ToList();
            if (actions.Count == 0)
            {
                // Bail out, there are no actions using this step, the project is just using steps it must be compatible
                return;
            }

            // Ids are passed as collected, so one template used by several steps appears more than
            // once in the array.
            var templateLookup = await BuildActionTemplateLookup(actions.Select(x => x.ActionTemplateId!).ToArray(), cancellationToken);

            foreach (var action in actions)
            {
                var processTemplateVersion = action.Action.GetActionTemplateVersion();
                // Both id and version must match. For example, a step with template id X at
                // version 3 matches the current template X at version 3, or a stored older version
                // whose LatestActionTemplateId is X and whose Version is 3.
                var found = templateLookup.FirstOrDefault(t => t.Id == action.ActionTemplateId && t.Version == processTemplateVersion);
                // A missing match does not stop the loop, so one response can list an error for
                // each unresolved step.
                if (found == null)
                {
                    // Could not find the processTemplate in the database, so we will not be able to store it, bail out.
                    compatibilityResponse.Errors.Add(
                        $"The step template '{action.Action.Name}' version {processTemplateVersion} in the deployment process could not be found. " +
                        "Please resolve missing step template before converting.");
                }
            }
        }

        protected async Task<DeploymentProcess> LoadFromDatabase(ProjectId projectId, CancellationToken cancellationToken)
        {
            var deploymentProcessId = DeploymentProcessDatabaseId.DeriveFromProjectId(projectId);
            // The read goes through AsSystemRunner, so it does not run with the calling user's own
            // view of the store.
            var deploymentProcess = await deploymentProcessDocumentStore.AsSystemRunner().GetAsync(deploymentProcessId, cancellationToken);
            return deploymentProcess;
        }

        async Task<TemplateVersion[]> BuildActionTemplateLookup(string[] actionTemplateIds, CancellationToken cancellationToken)
        {
            var actionTemplateLookup = new List<TemplateVersion>();

            // Current templates, fetched by the same ids the steps hold.
            var actionTemplateFromDbList = await actionTemplateDocumentStore.GetManyAsync(actionTemplateIds, cancellationToken);
            // Older versions have ids of their own, so they are found through the current template
            // id they were taken from.
            var actionTemplateVersionFromDbList = actionTemplateVersionDocumentStore.Query().Where(t => actionTemplateIds.Contains(t.LatestActionTemplateId)).ToList();

            actionTemplateLookup.AddRange(actionTemplateFromDbList.Select(t => new TemplateVersion(
                t.Id,
                t.Version,
                t.ActionType)));

            // Older versions are entered under the current template's id, so the lookup compares
            // them against the id stored on the step.
            actionTemplateLookup.AddRange(actionTemplateVersionFromDbList.Select(t => new TemplateVersion(
                t.LatestActionTemplateId,
                t.Version,
                t.ActionType)));

            return actionTemplateLookup.ToArray();
        }

        /// <summary>
        /// One lookup entry; matching uses Id and Version.
        /// </summary>
        record TemplateVersion(string Id, int Version, string ActionType);
    }
}
