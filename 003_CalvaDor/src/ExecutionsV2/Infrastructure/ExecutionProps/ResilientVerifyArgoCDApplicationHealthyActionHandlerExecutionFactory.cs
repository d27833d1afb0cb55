/*
 * Hands out a new event-based ArgoCD application health verification execution on every call, each
 * identified by a newly generated Guid.
 */
using System;
using CalvaDor.ExecutionsV2.Model.Executions.ArgoCD;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public class ResilientVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory : IVerifyArgoCDApplicationHealthyActionHandlerExecutionFactory
{
    public BaseVerifyArgoCDApplicationHealthyActionHandlerExecution Create()
    {
        return new EventBasedVerifyArgoCDApplicationHealthyActionHandlerExecution(Guid.NewGuid());
    }
}
