/*
 * Declares a parameterless factory for resilient process execution props.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IResilientProcessExecutionPropsFactory
{
    ProcessExecutionProps Create();
}
