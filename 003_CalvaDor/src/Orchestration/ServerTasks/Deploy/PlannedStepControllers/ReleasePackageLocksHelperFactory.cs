/*
 * Creates ReleasePackageLocksHelper instances from a task log factory supplied per call, plus the
 * executor and endpoint service held by this factory.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class ReleasePackageLocksHelperFactory(IUnitOfWorkExecutor unitOfWorkExecutor, IEndpointService endpointService) : IReleasePackageLocksHelperFactory
    {
        public IReleasePackageLocksHelper Create(ITaskLogFactory taskLogFactory)
        {
            return new ReleasePackageLocksHelper(taskLogFactory, unitOfWorkExecutor, endpointService);
        }
    }
}
