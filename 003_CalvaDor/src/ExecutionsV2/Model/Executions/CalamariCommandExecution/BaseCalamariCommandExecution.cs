/*
 * Abstract base for a reentrant execution driven by NewActionDispatcherExecutionProps. It carries
 * a CalamariCommandExecutionId and a DataVersion byte array, and subclasses supply the start and
 * handle logic.
 */
using NServiceBus;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using Octopus.TinyTypes;

namespace CalvaDor.ExecutionsV2.Model.Executions.CalamariCommandExecution
{
    public abstract class BaseCalamariCommandExecution : ReentrantExecution<NewActionDispatcherExecutionProps>
    {
        public CalamariCommandExecutionId Id { get; private set; }
        public byte[] DataVersion { get; private set; }

        protected BaseCalamariCommandExecution(
            CalamariCommandExecutionId id)
        {
            Id = id;
        }

        /// <summary>
        /// Subclasses either return the action result or throw.
        /// </summary>
        public abstract ExecutionsActionResult GetActionResultOrThrow();
    }
}
