/*
 * Handles a command to update the actions that use an action template. First, an older client's
 * process-to-actions map is copied into the newer list of actions to update. The request is then
 * passed to ActionTemplateActionsUpdater, and the returned outcome decides how the results are
 * shaped into the response. Per-action results are translated by runtime type into
 * ActionUpdateResultResource values, each carrying the details its outcome needs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.ActionTemplates;

public class UpdateActionTemplateActionsCommandHandler : IHandleCommand<UpdateActionTemplateActionsCommand, UpdateActionTemplateActionsResponse>
{
    /// <summary>
    /// This updater performs the update itself. The handler only adapts the request before the call
    /// and the results after it.
    /// </summary>
    readonly ActionTemplateActionsUpdater actionTemplateActionsUpdater;
    readonly ILogger log;

    public UpdateActionTemplateActionsCommandHandler(
        ActionTemplateActionsUpdater actionTemplateActionsUpdater,
        ILogger log
    )
    {
        this.actionTemplateActionsUpdater = actionTemplateActionsUpdater;
        this.log = log;
    }

    public async Task<UpdateActionTemplateActionsResponse> Handle(UpdateActionTemplateActionsCommand request, CancellationToken cancellationToken)
    {
        // Polyfill the legacy property to the new one in case an old client has not been updated
        PolyfillActionsFromLegacyProperty(request);

        // Id is passed on with the null-forgiving operator, and the other request values are
        // copied unchanged into the updater request.
        var updaterRequest = new ActionTemplateActionsUpdaterRequest(
            request.SpaceId,
            request.Id!,
            request.Version,
            request.DefaultPropertyValues,
            request.Overrides,
            request.ActionsToUpdate
        );
        var (outcome, result) = await actionTemplateActionsUpdater.Update(updaterRequest, log, cancellationToken);

        switch (outcome)
        {
            case ActionTemplateActionsUpdateOutcome.UpdateFailed:
                return new UpdateActionTemplateActionsResponse(outcome, ToResource(result.Results));
            // A validation failure returns no per-action results, only the error messages of the
            // failures.
            case ActionTemplateActionsUpdateOutcome.ValidationFailed:
                return new UpdateActionTemplateActionsResponse(outcome, Enumerable.Empty<ActionUpdateResultResource>().ToArray())
                {
                    ValidationFailures = result.ValidationFailures.Select(x => x.ErrorMessage).ToArray()
                };
            // A required manual merge returns the updater's ready-made results without conversion.
            case ActionTemplateActionsUpdateOutcome.ManualMergeRequired:
                return new UpdateActionTemplateActionsResponse(outcome, result.ManualMergeResults);
            // Every other outcome converts the per-action results in the same way as UpdateFailed.
            default:
                return new UpdateActionTemplateActionsResponse(outcome, ToResource(result.Results));
        }
    }

    /// <summary>
    /// ActionsToUpdate is filled only when the legacy map has entries and the new list has none, so
    /// a client that sends both keeps its new list. Each map entry becomes one deployment process
    /// entry, with the key as the process id and the value as that process's action ids.
    /// </summary>
    private static void PolyfillActionsFromLegacyProperty(UpdateActionTemplateActionsCommand request)
    {
        // Polyfill the legacy property to the new one in case an old client has not been updated
        if (request.ActionIdsByProcessId.Any() && request.ActionsToUpdate.None())
        {
            request.ActionsToUpdate = request.ActionIdsByProcessId.Select(kv =>
                new ActionsUpdateProcessResource(ProcessType.Deployment, kv.Key, kv.Value)
                {
                    ProcessType = ProcessType.Deployment,
                    ProcessId = kv.Key,
                    ActionIds = kv.Value
                }).ToArray();
        }
    }

    /// <summary>
    /// Maps each result by its runtime type and keeps the input order. An empty input gives an
    /// empty array. Any subtype without a case here throws, so a new result type needs its own
    /// branch.
    /// </summary>
    ActionUpdateResultResource[] ToResource(DeploymentActionUpdateResult[] results)
    {
        return results.Select(updateResult =>
        {
            ActionUpdateResultResource resource = updateResult switch
            {
                SuccessResult success => CreateSuccessResource(success),
                ManualMergeRequiredResult manualMergeRequired => CreateManualMergeRequiredResource(manualMergeRequired),
                RemovedPackageReferenceInUseResult removedPackageReferenceInUse => CreateRemovedPackageInUseResource(removedPackageReferenceInUse),
                DefaultParameterValuesMissingResult defaultParameterValuesMissingResult => CreateDefaultParameterValuesMissingResource(defaultParameterValuesMissingResult),
                _ => throw new Exception("Invalid DefaultActionUpdateResult returned.")
            };

            return resource;
        }).ToArray();
    }

    static ActionUpdateResultResource CreateSuccessResource(SuccessResult result)
    {
        return new ActionUpdateResultResource(result.ActionId, ActionUpdateOutcome.Success);
    }

    /// <summary>
    /// Groups the merge reasons by property name. For example, (Url, changed), (Url, removed) and
    /// (Name, renamed) become Url: [changed, removed] and Name: [renamed].
    /// </summary>
    static ActionUpdateResultResource CreateManualMergeRequiredResource(ManualMergeRequiredResult result)
    {
        return new ActionUpdateResultResource(result.ActionId, ActionUpdateOutcome.ManualMergeRequired)
        {
            ManualMergeRequiredReasonsByPropertyName = result.Reasons.GroupBy(pr => pr.PropertyName).ToDictionary(g => g.Key, g => g.Select(pr => pr.Reason).ToArray())
        };
    }

    /// <summary>
    /// Passes the package usages from the result through to the resource.
    /// </summary>
    static ActionUpdateResultResource CreateRemovedPackageInUseResource(RemovedPackageReferenceInUseResult result)
    {
        return new ActionUpdateResultResource(result.ActionId, ActionUpdateOutcome.RemovedPackageInUse)
        {
            RemovedPackageUsages = result.Usages,
        };
    }

    /// <summary>
    /// Lists, as a new array, the names of newly added parameters that have no default value.
    /// </summary>
    static ActionUpdateResultResource CreateDefaultParameterValuesMissingResource(DefaultParameterValuesMissingResult result)
    {
        return new ActionUpdateResultResource(result.ActionId, ActionUpdateOutcome.DefaultParamterValueMissing)
        {
            NamesOfNewParametersMissingDefaultValue = result.ParameterNames.ToArray(),
        };
    }
}
