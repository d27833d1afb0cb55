/*
 * Finds deployment steps whose actions hold literal sensitive values and reports them as one error
 * on the Git compatibility response. CheckCompatibility loads the project's deployment process and
 * walks its steps in order. For each step, the private overload picks the actions with offending
 * property keys. It then resolves a readable label for each key from the action template and
 * appends one bullet line per key to a shared StringBuilder. A single error is added at the end
 * only if that builder is not empty.
 */
using System.Text;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Variables;

namespace Octopus.Core.Persistence.Git.Compatibility;

public class SensitiveValuesInProcessVersionControlCompatibilityRule : IProjectVersionControlCompatibilityRule
{
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
    readonly IDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore;

    /// <summary>
    /// Ties an action to its zero-based position inside its step and the keys of its offending
    /// properties, so the position can appear in the message.
    /// </summary>
    record IncompatibleAction (DeploymentAction Action, int ActionIndex, string[] PropertyKeys);

    public SensitiveValuesInProcessVersionControlCompatibilityRule(
        IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
        IDocumentStore<ActionTemplateVersion, string> actionTemplateVersionDocumentStore)
    {
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        this.actionTemplateVersionDocumentStore = actionTemplateVersionDocumentStore;
    }

    public async Task CheckCompatibility(Project project, GetProjectGitCompatibilityResponse compatibilityResponse, CancellationToken cancellationToken)
    {
        // No deployment process id can be derived without a project Id, so the method returns
        // without checking and adds no error.
        if (project.Id == null)
        {
            return;
        }

        var deploymentProcessId = DeploymentProcessDatabaseId.DeriveFromProjectId(project.Id.ToProjectId());
        var deploymentProcess = await deploymentProcessDocumentStore.GetAsync(deploymentProcessId, cancellationToken);
        var invalidActionPropertyMessages = new StringBuilder();

        // Steps are indexed rather than enumerated because the zero-based index is passed on and
        // shown one-based in each message line.
        var steps = deploymentProcess.GetV1Steps();
        for (var stepIndex = 0; stepIndex < steps.Count; stepIndex++)
        {
            var step = steps[stepIndex];
            await CheckCompatibility(step, stepIndex, invalidActionPropertyMessages, cancellationToken);
        }

        // All offending properties across all steps are collected first and joined into one error,
        // so a project with many problems adds exactly one entry.
        if (invalidActionPropertyMessages.Length > 0)
        {
            var message =
                "The project contains steps with sensitive values. To convert this project, move these sensitive values to variables and reference those variables from the deployment process:" +
                Environment.NewLine
                + invalidActionPropertyMessages.ToString();

            compatibilityResponse.Errors.Add(message);
        }
    }

    async Task CheckCompatibility(DeploymentStep step, int stepIndex, StringBuilder invalidActionPropertyMessages, CancellationToken cancellationToken)
    {
        var actionsWithSensitivePropertyValues = GetActionsWithSensitivePropertyValues(step);
        foreach (var actionPropertyDetails in actionsWithSensitivePropertyValues)
        {
            var actionTemplateParameterLabels = await GetLabelsForAllPropertiesForAction(actionPropertyDetails.Action, cancellationToken);
            foreach (var propertyKey in actionPropertyDetails.PropertyKeys)
            {
                // The labels dictionary holds a key for every property of the action, so this
                // lookup finds each offending key. For example, the second action (index 1) of the
                // first step (index 0) in a two-action step gives "- Step 1.2 - Name: Label". A
                // single-action step drops the suffix and gives "- Step 1 - Name: Label".
                invalidActionPropertyMessages.AppendLine($"- Step {stepIndex + 1}{(step.Actions.Count > 1 ? "." + (actionPropertyDetails.ActionIndex + 1) : "")} - {actionPropertyDetails.Action.Name}: {actionTemplateParameterLabels[propertyKey]}");
            }
        }
    }

    /// <summary>
    /// Select runs before Where so each action keeps its original index within the step even after
    /// clean actions are filtered out.
    /// </summary>
    static IEnumerable<IncompatibleAction> GetActionsWithSensitivePropertyValues(DeploymentStep step)
    {
        return step.Actions
            .Select((action, actionIndex) => new IncompatibleAction(action, actionIndex, GetIncompatiblePropertyKeys(action).ToArray()))
            .Where(actionDetails => actionDetails.PropertyKeys.Any());
    }

    /// <summary>
    /// A property counts only when it is marked sensitive, holds a value, and that value is not an
    /// Octostache expression. A value that only refers to a variable therefore passes, which
    /// matches what the error message asks the user to do.
    /// </summary>
    static IEnumerable<string> GetIncompatiblePropertyKeys(DeploymentAction deploymentAction)
    {
        return deploymentAction.Properties
            .Where(property => property.Value.IsSensitive && property.Value.HasValue && !property.Value.Value.IsAnOctostacheExpression())
            .Select(property => property.Key);
    }

    /// <summary>
    /// Builds a label for every property of the action, not just the offending ones. A key uses the
    /// matching template parameter's Label when one exists and otherwise falls back to the raw key,
    /// so a missing template still yields usable text.
    /// </summary>
    async Task<IReadOnlyDictionary<string, string>> GetLabelsForAllPropertiesForAction(DeploymentAction action, CancellationToken cancellationToken)
    {
        var actionTemplate = await GetActionTemplateForAction(action, cancellationToken);

        var labels = new Dictionary<string, string>();
        foreach (var property in action.Properties)
        {
            // Names are compared with ordinal, case-sensitive string.Equals. With no template the
            // null-conditional gives null, so the else branch is taken.
            var parameter = actionTemplate?.Parameters.FirstOrDefault(parameter => string.Equals(parameter.Name, property.Key));

            if (parameter != null)
            {
                labels[property.Key] = parameter.Label;
            }
            else
            {
                labels[property.Key] = property.Key;
            }
        }

        return labels;
    }

    /// <summary>
    /// Both the template id and version properties must be present, otherwise null is returned. A
    /// null template also comes back when the id is not found in the store.
    /// </summary>
    async Task<IActionTemplate?> GetActionTemplateForAction(DeploymentAction action, CancellationToken cancellationToken)
    {
        if (action.Properties.TryGetValue("Octopus.Action.Template.Id", out var actionTemplateIdProperty) &&
            action.Properties.TryGetValue("Octopus.Action.Template.Version", out var actionTemplateVersionProperty))
        {
            var actionTemplate = await actionTemplateDocumentStore.GetOrNullAsync(actionTemplateIdProperty.Value, cancellationToken);
            // int.Parse throws a FormatException if the stored version text is not an integer.
            var actionTemplateVersion = int.Parse(actionTemplateVersionProperty.Value);

            if (actionTemplate != null)
            {
                if (actionTemplate.Version == actionTemplateVersion)
                {
                    return actionTemplate;
                }

                // When the current template has moved past the version the action uses, the older
                // snapshot is found by its latest-template id and version number. If no snapshot
                // matches, the result is null and labels fall back to keys.
                return actionTemplateVersionDocumentStore.Query()
                    .FirstOrDefault(atv => atv.LatestActionTemplateId == actionTemplateIdProperty.Value && atv.Version == actionTemplateVersion);
            }
        }

        return null;
    }
}
