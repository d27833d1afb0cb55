/*
 * Returns arrays of extra planned actions placed before and after a given action.
 */
using Octopus.Core.ExecutionsV2.Planning;

namespace Octopus.Core.Orchestration
{
    public interface ICanInjectAdditionalActions
    {
        PlannedAction[] GetPreActions(PlannedAction action);
        PlannedAction[] GetPostActions(PlannedAction action);
    }
}
