/*
 * Where a step package may run: on a server or worker, or also on a target.
 */
namespace Octopus.Core.StepPackages
{
    public enum ExecutionLocation
    {
        ServerOrWorker,
        ServerOrWorkerOrTarget
    }
}
