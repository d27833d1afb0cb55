/*
 * Creates the in-process executions. Each one gets a newly constructed id and the unit of work
 * executor injected into this factory, which is shared by every execution it creates.
 */
using Octopus.Core.Infrastructure.UnitsOfWork;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions.ScriptOutputActionExecution;

public class ServiceBasedScriptOutputActionExecutionFactory(IUnitOfWorkExecutor unitOfWorkExecutor)
    : IScriptOutputActionExecutionFactory
{
    public BaseScriptOutputActionExecution Create()
    {
        return new ServiceBasedScriptOutputActionExecution(new ScriptOutputActionExecutionId(), unitOfWorkExecutor);
    }
}
