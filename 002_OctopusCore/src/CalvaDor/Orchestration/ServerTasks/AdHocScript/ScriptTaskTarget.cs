/*
 * Five script task target kinds; Machines, the first, is value 0 and the default.
 */
namespace CalvaDor.Orchestration.ServerTasks.AdHocScript
{
    public enum ScriptTaskTarget
    {
        Machines,
        Environments,
        Workers,
        WorkerPools,
        CalvaDor
    }
}
