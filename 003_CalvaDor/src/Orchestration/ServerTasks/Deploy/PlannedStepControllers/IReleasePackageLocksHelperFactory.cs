/*
 * Declares a factory that creates an IReleasePackageLocksHelper from a given task log factory.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface IReleasePackageLocksHelperFactory
    {
        IReleasePackageLocksHelper Create(ITaskLogFactory taskLogFactory);
    }
}
