/*
 * Chooses whether existing items are combined by union or by intersection.
 */
namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public enum ExistingItemsOptions
{
    Union,
    Intersect
}
