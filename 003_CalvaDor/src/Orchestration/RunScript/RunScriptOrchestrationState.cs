/*
 * Empty state type for script run orchestration; declares no members.
 */
namespace CalvaDor.Orchestration.RunScript
{
    public class RunScriptOrchestrationState
    {
    }
}
