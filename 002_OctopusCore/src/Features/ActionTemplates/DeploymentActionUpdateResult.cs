
/*
 * Abstract result of updating one deployment action, keyed by its action id; each subclass reports
 * success.
 */
namespace Octopus.Core.Features.ActionTemplates;

public abstract class DeploymentActionUpdateResult
{
    protected DeploymentActionUpdateResult(string actionId)
    {
        ActionId = actionId;
    }

    public string ActionId { get; set; }
    public abstract bool IsSuccess { get; }
}
