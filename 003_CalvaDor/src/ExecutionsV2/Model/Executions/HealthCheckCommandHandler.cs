/*
 * Handles a HealthCheckCommand by running the health checks and publishing a success or failure
 * event that carries the command's four ids. Any exception raised inside the try is turned into a
 * failure event with the exception's message. That includes exceptions from the checks, from
 * cancellation and from publishing the success event.
 */
using System;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using NServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    [Endpoint("ExecutionsEndpoint")]
    public class HealthCheckCommandHandler : IHandleMessages<HealthCheckCommand>
    {
        private readonly HealthChecker healthChecker;

        public HealthCheckCommandHandler(HealthChecker healthChecker)
        {
            this.healthChecker = healthChecker;
        }

        public async Task Handle(HealthCheckCommand command, IMessageHandlerContext context)
        {
            // The activity is linked to the incoming message headers and spans both the checks and
            // the publishing of the result.
            using (ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle HealthCheckCommand"))
            {
                try
                {
                    await healthChecker.PerformHealthChecks(command, context.CancellationToken);

                    var successMessage = new HealthCheckSucceededServiceBusEvent(
                        command.HealthCheckId,
                        command.ProcessExecutionId,
                        command.StepExecutionId,
                        command.MachineExecutionId);

                    await context.Publish(successMessage);
                }
                catch (Exception ex)
                {
                    // Also reached if publishing the success event throws, in which case a failure
                    // event is published after the checks have passed.
                    var failedMessage = new HealthCheckFailedServiceBusEvent(
                        command.HealthCheckId,
                        command.ProcessExecutionId,
                        command.StepExecutionId,
                        command.MachineExecutionId, 
                        ex.Message);

                    await context.Publish(failedMessage);
                }
            }
        }
    }
}
