/*
 * Outcomes of updating actions from an action template, including validation failure and a
 * required manual merge.
 */
namespace Octopus.Core.Features.ActionTemplates;

public enum ActionTemplateActionsUpdateOutcome
{
    Success,
    UpdateFailed,
    ValidationFailed,
    ManualMergeRequired
}
