/*
 * Creates a ServiceBasedWaitForInterruptionExecution on each call with a fresh random Guid. Every
 * instance shares the unit-of-work executor and the ISleep held since construction.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NonResilientWaitForInterruptionExecutionFactory : IWaitForInterruptionExecutionFactory
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    private readonly ISleep sleep;
    
    public NonResilientWaitForInterruptionExecutionFactory(IUnitOfWorkExecutor unitOfWorkExecutor, ISleep sleep)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.sleep = sleep;
    }

    public BaseWaitForInterruptionExecution Create()
    {
        // The injected ISleep is passed through rather than created here, so all created
        // executions use the same sleeper.
        return new ServiceBasedWaitForInterruptionExecution(Guid.NewGuid(), unitOfWorkExecutor, sleep);
    }
}
