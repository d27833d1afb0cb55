/*
 * Kind of trigger execution detail: feed trigger or Git trigger.
 */
namespace Octopus.Core.Model.Projects.ProjectTrigger
{
    public enum ProjectTriggerExecutionDetailType
    {
        FeedTrigger,
        GitTrigger
    }
}
