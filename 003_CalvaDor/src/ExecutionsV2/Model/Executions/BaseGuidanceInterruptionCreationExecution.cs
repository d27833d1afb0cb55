/*
 * Abstract base for executions that create a guidance interruption, recording the created
 * interruption's id and whether to wait.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseGuidanceInterruptionCreationExecution : CompletableGenericExecution<GuidanceInterruptionCreationExecutionProps>
    {
        public GuidanceInterruptionCreationExecutionId Id { get; private set; }

        public ExecutionsInterruptionId? CreatedInterruptionId { get; protected set; }

        /// <summary>
        /// Starts true; subclasses can change it and CreatedInterruptionId through the protected
        /// setters.
        /// </summary>
        public bool ShouldWait { get; protected set; } = true;

        protected BaseGuidanceInterruptionCreationExecution(GuidanceInterruptionCreationExecutionId id)
        {
            Id = id;
        }
    }
}
