/*
 * Lists an action's statuses: None, Running, and the outcomes Succeeded, Failed and Skipped.
 */
namespace CalvaDor.ExecutionsV2.Model;

public enum ActionStatus
{
    None,
    Running,
    Succeeded,
    Failed,
    Skipped
}
