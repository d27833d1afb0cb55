/*
 * Handles the command to raise a guidance interruption for a server task by delegating to
 * InterruptionCreationForGuidanceService. It then publishes a succeeded event with the resulting
 * interruption ID, or a failed event with the exception message if anything in the try block
 * throws. Unlike the ArgoCD and manual intervention handlers, ServerTaskId is passed through
 * without unwrapping.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2.ServerTasks;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsInterrupted;

[Endpoint("CoreEndpoint")]
// ReSharper disable once UnusedMember.Global
public class CreateGuidanceInterruptionCommandHandler : IHandleMessages<CreateGuidanceInterruptionCommand>
{
    private readonly InterruptionCreationForGuidanceService interruptionCreationForGuidanceService;

    public CreateGuidanceInterruptionCommandHandler(
        InterruptionCreationForGuidanceService interruptionCreationForGuidanceService)
    {
        this.interruptionCreationForGuidanceService = interruptionCreationForGuidanceService;
    }

    public async Task Handle(CreateGuidanceInterruptionCommand command, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CreateGuidanceInterruptionCommand");

        try
        {
            // WasLastAttempt, AddExcludeOption and IsRequired are forwarded unchanged; how they
            // shape the interruption is decided inside the service.
            var result = await interruptionCreationForGuidanceService.RaiseInterruption(
                command.ServerTaskId,
                command.ExternalInterruptionId,
                command.RelatedDocumentIds,
                command.WasLastAttempt,
                command.ActionName,
                command.AddExcludeOption,
                command.IsRequired,
                command.TaskLogCorrelationId,
                context.CancellationToken);

            // This publish sits inside the try, so an exception from it is also reported through
            // the failed event below.
            await context.Publish(new GuidanceInterruptionCreationSucceededEvent(command.ServerTaskId,
                command.SpaceId,
                command.ExternalInterruptionId,
                result.ToInterruptionId()));

        }
        catch (Exception ex)
        {
            await context.Publish(new GuidanceInterruptionCreationFailedEvent(command.ServerTaskId,
                command.SpaceId,
                command.ExternalInterruptionId,
                ex.Message));
        }

    }
}
