/*
 * Empty argument type for the external feed triggers server task; it carries no data.
 */
namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers
{
    class ProcessExternalFeedTriggersTaskArguments
    {
    }
}
