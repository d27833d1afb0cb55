/*
 * Declares a parameterless factory for the ArgoCD application health verification execution.
 */
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory
{
    BaseVerifyArgoCDApplicationHealthyActionHandlerExecution Create();
}
