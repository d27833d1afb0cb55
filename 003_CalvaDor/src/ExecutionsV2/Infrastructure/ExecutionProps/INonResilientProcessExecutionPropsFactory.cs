/*
 * Declares two parameterless factories for non-resilient process execution props, one for
 * deployments and one for runbook runs.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface INonResilientProcessExecutionPropsFactory
{
    ProcessExecutionProps CreateForNonResilientDeployment();

    ProcessExecutionProps CreateForNonResilientRunbookRun();
}
