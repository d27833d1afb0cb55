/*
 * Updates chosen deployment actions, grouped by deployment process, to a requested version of an
 * action template, all inside one relational transaction. The request is bound first. Then the
 * processes are loaded, along with their projects and channels, and the targeted actions are
 * collected. The target template version and each action's current version are looked up, and each
 * action is passed to DeploymentActionUpdater. If any action fails, a bad request carrying every
 * result is returned and the transaction is never committed. Otherwise every loaded process is
 * written back and the transaction is committed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.DeploymentActionUpdate
{
    public class ActionTemplateActionsUpdateResponder : CustomActionWithIdResponder<ActionTemplateActionsUpdateResponder>
    {
        private static readonly OctopusJsonRegistration<ActionUpdateResultResource[]> updateResultResponse =
            RegisterReturnedResponse<ActionUpdateResultResource[]>(HttpStatusCode.OK);

        private static readonly BadRequestRegistration updateFailedResponse = RegisterFailedRequest();
        private static readonly BadRequestRegistration noRequestBody = RegisterBadRequest("No request body was supplied.");

        private readonly IOctopusRelationalStore relationalStore;
        /// <summary>
        /// Maximum number of project ids per channel query, so each IN clause stays bounded.
        /// </summary>
        private readonly int BatchBlockSize = 500;

        public ActionTemplateActionsUpdateResponder(IOctopusRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        /// <summary>
        /// No action-level permission is demanded by this responder.
        /// </summary>
        protected override Core.Resources.Permission ActionLevelPermission => Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered(string actionTemplateId)
        {
            var inputMaybe = Bind<ActionsUpdateResource>();

            if (inputMaybe.None())
                return noRequestBody.Response();

            var input = inputMaybe.Value;
            // The keys of ActionIdsByProcessId are process ids, and each value lists the action
            // ids to update in that process.
            var processIds = input.ActionIdsByProcessId.Keys.ToArray();
            using (var transaction = relationalStore.BeginTransaction())
            {
                var deploymentProcesses = transaction.Load<DeploymentProcess>(processIds);
                var projectIds = deploymentProcesses.Select(dp => dp.ProjectId).ToList();
                var projectMap = transaction.Load<Project>(projectIds).ToDictionary(p => p.Id);
                var blocks = projectIds.BatchWithBlockSize(BatchBlockSize);
                var channels = new List<Channel>();
                foreach (var block in blocks)
                {
                    channels.AddRange(transaction.Query<Channel>()
                        .Where("ProjectId", ArraySqlOperand.In, block)
                        .ToList());
                }
                // Channels are grouped per project, and project ids are compared ignoring case.
                var channelMap = channels.GroupBy(c => c.ProjectId).ToDictionary(g => g.Key, StringComparer.OrdinalIgnoreCase);

                // Each targeted action is paired with its process's project and with that
                // project's channels.
                var actionsToUpdate = deploymentProcesses.SelectMany(deploymentProcess =>
                    RetrieveActionsToUpdate(deploymentProcess, input.ActionIdsByProcessId),
                    (deploymentProcess, action) => new DeploymentActionToUpdate(action,
                        projectMap[deploymentProcess.ProjectId],
                        channelMap[deploymentProcess.ProjectId])).ToList();

                // These are the distinct version strings the targeted actions reference now; they
                // limit the version query below.
                var actionTemplateVersions = actionsToUpdate.Select(a => a.Action.GetActionTemplateVersion()).Distinct().ToArray();

                var targetVersion = new ActionTemplateVersionFinder(transaction).Find(actionTemplateId, input.Version);

                // Only versions of this template that some targeted action actually uses are
                // loaded.
                var actionTemplateVersionsInUse = transaction.Query<ActionTemplateVersion>()
                    .Where("LatestActionTemplateId", UnarySqlOperand.Equal, actionTemplateId)
                    .Where("Version", ArraySqlOperand.In, actionTemplateVersions)
                    .Stream()
                    .ToArray();

                var actionUpdater = new DeploymentActionUpdater();
                // ToArray runs every update before the success check. Defaults and overrides are
                // flattened to their inner values, with null kept as null.
                var results = actionsToUpdate.Select(a => actionUpdater.Update(
                    transaction,
                    a,
                    targetVersion,
                    FindCurrentVersion(a.Action, actionTemplateVersionsInUse),
                    input.DefaultPropertyValues.ToDictionary(d => d.Key, d => d.Value?.Value),
                    input.Overrides.ToDictionary(d => d.Key, d => d.Value?.Value)))
                    .ToArray();

                // A single failure rejects the whole batch, and the transaction is disposed
                // without Commit.
                if (!results.All(r => r.IsSuccess))
                {
                    return updateFailedResponse.Response(ToResource(results));
                }

                // Every loaded process is saved, whether or not any of its actions changed.
                deploymentProcesses.ForEach(dp => transaction.Update(dp));

                transaction.Commit();
                return updateResultResponse.ReturnOctopusJson(this, ToResource(results));
            }
        }

        /// <summary>
        /// Converts update results into response resources in the same order, keyed by action id.
        /// </summary>
        ActionUpdateResultResource[] ToResource(DeploymentActionUpdateResult[] results)
        {
            return results.Select(r =>
            {
                var resource = new ActionUpdateResultResource { Id = r.ActionId };
                if (r is SuccessResult)
                {
                    resource.Outcome = ActionUpdateOutcome.Success;
                    return resource;
                }

                if (r is ManualMergeRequiredResult mmrr)
                {
                    // Reasons are grouped per property. For example, two reasons for one property
                    // become one entry holding two strings.
                    resource.ManualMergeRequiredReasonsByPropertyName = mmrr.Reasons
                        .GroupBy(pr => pr.PropertyName)
                        .ToDictionary(g => g.Key, g => g.Select(pr => pr.Reason).ToArray());
                    resource.Outcome = ActionUpdateOutcome.ManualMergeRequired;
                    return resource;
                }

                if (r is RemovedPackageReferenceInUseResult rpiu)
                {
                    resource.RemovedPackageUsages = rpiu.Usages;
                    resource.Outcome = ActionUpdateOutcome.RemovedPackageInUse;
                    return resource;
                }

                // Any result not matched above must be a DefaultParameterValuesMissingResult,
                // since any other type throws InvalidCastException on this cast.
                var missingParameters = (DefaultParameterValuesMissingResult)r;
                resource.Outcome = ActionUpdateOutcome.ManualParameterDefaultValueEntryRequired;
                resource.NamesOfNewParametersMissingDefaultValue = missingParameters.ParameterNames.ToArray();
                return resource;
            }).ToArray();
        }

        /// <summary>
        /// Finds the loaded template version whose Version text equals the action's version string.
        /// It returns null when none matches and throws if more than one does.
        /// </summary>
        private ActionTemplateVersion FindCurrentVersion(DeploymentAction deploymentAction,
            ActionTemplateVersion[] actionTemplateVersionsInUse)
        {
            var versionToFind = deploymentAction.GetActionTemplateVersion();
            return actionTemplateVersionsInUse.SingleOrDefault(at =>
                at.Version.ToString() == versionToFind);
        }

        IEnumerable<DeploymentAction> RetrieveActionsToUpdate(DeploymentProcess deploymentProcess, Dictionary<string, string[]> actionsByProcess)
        {
            // The lookup throws if the process id is not a key, but processes are loaded from
            // exactly those keys.
            return deploymentProcess.AllActions.Where(a => actionsByProcess[deploymentProcess.Id].Contains(a.Id));
        }
    }

    /// <summary>
    /// Failure outcome that names the new template parameters still needing a default value; it
    /// always reports IsSuccess as false.
    /// </summary>
    public class DefaultParameterValuesMissingResult : DeploymentActionUpdateResult
    {
        public List<string> ParameterNames { get; set; }

        public DefaultParameterValuesMissingResult(string actionId, List<string> parameterNames) : base(actionId)
        {
            ParameterNames = parameterNames;
        }

        public override bool IsSuccess => false;
    }

    public class DeploymentActionToUpdate
    {
        public DeploymentActionToUpdate(DeploymentAction action, Project project, IEnumerable<Channel> channels)
        {
            Action = action;
            Project = project;
            // The channels are copied into a new list, so the holder owns its own collection.
            Channels = new List<Channel>(channels);
        }

        public DeploymentAction Action { get; }
        public Project Project { get; }
        public ICollection<Channel> Channels { get; }
    }

}
