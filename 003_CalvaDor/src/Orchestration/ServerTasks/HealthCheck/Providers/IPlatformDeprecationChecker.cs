/*
 * Checks a script run result and returns nothing to the caller.
 */
namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public interface IPlatformDeprecationChecker
    {
        void Check(IScriptRunResult scriptRunResult);
    }
}
