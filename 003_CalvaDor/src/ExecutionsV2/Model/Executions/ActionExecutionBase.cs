/*
 * Holds the identifier and execution order of an action execution; both are set once in the
 * constructor, with order defaulting to zero.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class ActionExecutionBase
    {
        public ActionExecutionId Id { get; private set; }
        public int ExecutionOrder { get; private set; }

        protected ActionExecutionBase(ActionExecutionId id, int executionOrder = 0)
        {
            Id = id;
            ExecutionOrder = executionOrder;
        }
    }
}
