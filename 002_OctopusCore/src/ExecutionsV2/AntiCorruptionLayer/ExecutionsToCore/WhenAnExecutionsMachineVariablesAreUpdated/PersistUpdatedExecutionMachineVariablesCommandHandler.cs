/*
 * Replaces the stored variable set of a server task's deployment or runbook run with the command's
 * variables, then publishes a succeeded or failed event. Both events echo the command's server
 * task id, space id and id. Any exception becomes a failed event with its message. A success event
 * is also published when the variable set itself is missing, because the persister only logs that
 * case.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnExecutionsMachineVariablesAreUpdated
{
    [Endpoint("CoreEndpoint")]
    public class PersistUpdatedExecutionMachineVariablesCommandHandler : IHandleMessages<PersistUpdatedExecutionMachineVariablesCommand>
    {
        private readonly VariableSetPersister variableSetPersister;

        public PersistUpdatedExecutionMachineVariablesCommandHandler(VariableSetPersister variableSetPersister)
        {
            this.variableSetPersister = variableSetPersister;
        }

        public async Task Handle(PersistUpdatedExecutionMachineVariablesCommand command, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle PersistUpdatedExecutionMachineVariablesCommand");

            try
            {
                // Throws a DomainException when no deployment or runbook run has this task id,
                // which leads to the failed event below.
                await variableSetPersister.UpdateVariableSet(command.ServerTaskId, command.Variables, context.CancellationToken);

                await context.Publish(new VariableSetPersistenceSucceededEvent(command.ServerTaskId, command.SpaceId, command.Id));
            }
            catch (Exception ex)
            {
                await context.Publish(new VariableSetPersistenceFailedEvent(command.ServerTaskId, command.SpaceId, command.Id, ex.Message));
            }
        }
    }
}
