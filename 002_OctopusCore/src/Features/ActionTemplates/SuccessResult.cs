/*
 * Represents a successful update of one action, reporting IsSuccess as true for the given action
 * id.
 */
namespace Octopus.Core.Features.ActionTemplates;

public class SuccessResult : DeploymentActionUpdateResult
{
    public SuccessResult(string actionId) 
        : base(actionId)
    {
    }

    public override bool IsSuccess => true;
}
