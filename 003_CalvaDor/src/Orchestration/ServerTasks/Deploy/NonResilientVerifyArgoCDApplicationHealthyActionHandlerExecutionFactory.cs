/*
 * Creates a ServiceBasedVerifyArgoCDApplicationHealthyActionHandlerExecution on each call. Each
 * one has a fresh random Guid and the same unit-of-work executor held since construction.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public class NonResilientVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory : IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    
    public NonResilientVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory(
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public BaseVerifyArgoCDApplicationHealthyActionHandlerExecution Create()
    {
        // Nothing is cached, so repeated calls give separate instances with different Guids.
        return new ServiceBasedVerifyArgoCDApplicationHealthyActionHandlerExecution(Guid.NewGuid(), unitOfWorkExecutor);
    }
}
