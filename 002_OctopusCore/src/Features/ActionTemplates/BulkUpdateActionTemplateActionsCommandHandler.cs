/*
 * Handles a bulk update of the deployment actions that use a step template.
 * ActionTemplateActionsUpdater validates the request first, and its outcome and per-action results
 * are turned into a response resource. Only a Success outcome goes on to queue an
 * "UpdateStepTemplateUsages" server task through the mediator. That task receives the template id,
 * version and action list, and the new task's id is returned in the response. Every other outcome
 * returns at once without a task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.ServerTasks.Create.MessageContracts;
using Octopus.Core.Resources;
using static Octopus.Core.Resources.BuiltInTasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.ActionTemplates
{
    public class BulkUpdateActionTemplateActionsCommandHandler : IHandleCommand<BulkUpdateActionTemplateActionsCommand, BulkUpdateActionTemplateActionsResponse>
    {
        readonly IMediator mediator;
        readonly ActionTemplateActionsUpdater actionTemplateActionsUpdater;
        readonly ILogger log;

        public BulkUpdateActionTemplateActionsCommandHandler(IMediator mediator,
            ActionTemplateActionsUpdater actionTemplateActionsUpdater,
            ILogger log)
        {
            this.mediator = mediator;
            this.actionTemplateActionsUpdater = actionTemplateActionsUpdater;
            this.log = log;
        }

        public async Task<BulkUpdateActionTemplateActionsResponse> Handle(BulkUpdateActionTemplateActionsCommand request, CancellationToken cancellationToken)
        {
            var updaterRequest = new ActionTemplateActionsUpdaterRequest(
                request.SpaceId,
                request.Id,
                request.Version,
                request.DefaultPropertyValues,
                request.Overrides,
                request.ActionsToUpdate);
            
            // Validate only checks and reports here; any change to actions is left to the queued
            // server task.
            var (outcome, result) = await actionTemplateActionsUpdater.Validate(updaterRequest, log, cancellationToken);

            // The populated fields depend on the outcome. ValidationFailed carries only error
            // messages with an empty result array, and ManualMergeRequired passes the updater's
            // merge results through unchanged. UpdateFailed and every other outcome, including
            // Success, map the per-action results.
            var response = outcome switch
            {
                ActionTemplateActionsUpdateOutcome.UpdateFailed =>
                    new BulkUpdateActionTemplateActionsResponse(outcome.ToString(), ToResource(result.Results)),
                ActionTemplateActionsUpdateOutcome.ValidationFailed =>
                    new BulkUpdateActionTemplateActionsResponse(outcome.ToString(), System.Array.Empty<ActionUpdateResultResource>())
                    {
                        ValidationFailures = result.ValidationFailures.Select(x => x.ErrorMessage).ToArray()
                    },
                ActionTemplateActionsUpdateOutcome.ManualMergeRequired =>
                    new BulkUpdateActionTemplateActionsResponse(outcome.ToString(), result.ManualMergeResults),
                _ =>
                    new BulkUpdateActionTemplateActionsResponse(outcome.ToString(), ToResource(result.Results))
            };

            // The check compares the outcome's name string, so it matches only when the switch
            // above produced the Success name.
            if (response.Outcome != ActionTemplateActionsUpdateOutcome.Success.ToString())
                return response;

            // Only ActionsToUpdate are passed to the task, not DefaultPropertyValues or Overrides,
            // so the task is expected to resolve those itself.
            var createServerTaskCommand = new CreateServerTaskCommand("UpdateStepTemplateUsages", "Update Step Template Usages")
            {
                SpaceId = request.SpaceId,
                Arguments = {
                    [UpdateStepTemplateUsages.Arguments.ActionTemplateId] = request.Id.Value,
                    [UpdateStepTemplateUsages.Arguments.ActionTemplateVersion] = request.Version,
                    [UpdateStepTemplateUsages.Arguments.ActionsToUpdate] = request.ActionsToUpdate
                }
            };
            var createServerTaskCommandResponse = await mediator.Do<CreateServerTaskCommand, CreateServerTaskResponse>(createServerTaskCommand, cancellationToken);
            // TaskId is set only on the success path; the early returns above leave it unset.
            response.TaskId = createServerTaskCommandResponse.ServerTask.Id.ToServerTaskId();

            return response;
        }

        /// <summary>
        /// Each result subtype becomes a resource carrying its action id and a matching outcome.
        /// Any subtype not listed, including a new DeploymentActionUpdateResult subclass, throws,
        /// so a new result type needs a case here.
        /// </summary>
        ActionUpdateResultResource[] ToResource(DeploymentActionUpdateResult[] results) =>
            results.Select(updateResult => updateResult switch
            {
                SuccessResult result => CreateSuccessResource(result),
                ManualMergeRequiredResult result => CreateManualMergeRequiredResource(result),
                RemovedPackageReferenceInUseResult result => CreateRemovedPackageInUseResource(result),
                DefaultParameterValuesMissingResult result => CreateDefaultParameterValuesMissingResource(result),
                _ => throw new System.Exception("Invalid DefaultActionUpdateResult returned.")
            }).ToArray();

        static ActionUpdateResultResource CreateSuccessResource(SuccessResult result) => new(result.ActionId, ActionUpdateOutcome.Success);

        /// <summary>
        /// Reasons are grouped by property name. For example, two reasons on "Script" and one on
        /// "Url" become { Script: [r1, r2], Url: [r3] }.
        /// </summary>
        static ActionUpdateResultResource CreateManualMergeRequiredResource(ManualMergeRequiredResult result) =>
            new(result.ActionId, ActionUpdateOutcome.ManualMergeRequired)
            {
                ManualMergeRequiredReasonsByPropertyName = result.Reasons.GroupBy(pr => pr.PropertyName)
                    .ToDictionary(g => g.Key,
                        g => g.Select(pr => pr.Reason).ToArray())
            };

        static ActionUpdateResultResource CreateRemovedPackageInUseResource(RemovedPackageReferenceInUseResult result) =>
            new(result.ActionId, ActionUpdateOutcome.RemovedPackageInUse)
            {
                RemovedPackageUsages = result.Usages
            };

        /// <summary>
        /// The list is copied to an array, so later changes to ParameterNames do not reach the
        /// resource.
        /// </summary>
        static ActionUpdateResultResource CreateDefaultParameterValuesMissingResource(DefaultParameterValuesMissingResult result) =>
            new(result.ActionId, ActionUpdateOutcome.DefaultParamterValueMissing)
            {
                NamesOfNewParametersMissingDefaultValue = result.ParameterNames.ToArray()
            };
    }


    /// <summary>
    /// Update result reporting the names of template parameters that have no default value, which
    /// blocks the update of that action.
    /// </summary>
    public class DefaultParameterValuesMissingResult : DeploymentActionUpdateResult
    {
        public DefaultParameterValuesMissingResult(string actionId, List<string> parameterNames) : base(actionId)
        {
            ParameterNames = parameterNames;
        }

        public List<string> ParameterNames { get; set; }

        /// <summary>
        /// Always a failed result, so callers checking IsSuccess treat it as a failure.
        /// </summary>
        public override bool IsSuccess => false;
    }
}
