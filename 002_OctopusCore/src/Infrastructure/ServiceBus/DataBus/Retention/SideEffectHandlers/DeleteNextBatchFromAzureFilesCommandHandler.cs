/*
 * Handles one batch of Azure Files retention by deleting directories older than the message's
 * cutoff. When the store is unconfigured or every directory is gone, it publishes the
 * retention-completed event. When the batch timer fires first and the message context is still
 * live, it publishes a batch-completed event instead. Any other exception, including cancellation
 * from the message context, propagates to NServiceBus.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention.SideEffectHandlers;

[Endpoint(EndpointNames.MessageBusEndpoint)]
public class DeleteNextBatchFromAzureFilesCommandHandler : IHandleMessages<DeleteNextBatchFromAzureFilesCommand>
{
    readonly IAzureFilesDataStoreProvider azureFilesProvider;
    readonly ILogger logger;

    public DeleteNextBatchFromAzureFilesCommandHandler(IAzureFilesDataStoreProvider azureFilesProvider, ILogger logger)
    {
        this.azureFilesProvider = azureFilesProvider;
        this.logger = logger;
    }

    public async Task Handle(DeleteNextBatchFromAzureFilesCommand message, IMessageHandlerContext context)
    {
        var contextLogger = logger
            .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.DatabusRetention)
            .ForContext("JobId", message.Id)
            .ForContext("DataBusStore", "AzureFilesDataBusStore");

        var azureFilesStore = azureFilesProvider.GetAzureFilesDataBusStore();
        // A missing store is treated as finished work, so the retention job still receives its
        // completion event.
        if (azureFilesStore == null)
        {
            contextLogger.Information("Azure Files store not configured, marking as complete");
            await context.Publish(new AzureFilesRetentionCompletedEvent(message.Id));
            return;
        }

        contextLogger.Debug("Processing Azure Files batch deletion for files before {DeleteBefore}",
            message.DeleteBefore);

        // For example, a BatchDuration of 30 seconds cancels this source 30 seconds after it is
        // created, bounding how long one batch may delete.
        using var batchTimeout = new CancellationTokenSource(message.BatchDuration.ToTimeSpan());
        // Linking the tokens makes the deletion stop on either the batch timer or the message
        // context's own cancellation.
        var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
            batchTimeout.Token,
            context.CancellationToken
        );

        try
        {
            await azureFilesStore.DeleteDirectoriesOlderThan(
                message.DeleteBefore,
                linkedTokenSource.Token);

            contextLogger.Information("Azure Files retention completed - all directories deleted");
            await context.Publish(new AzureFilesRetentionCompletedEvent(message.Id));
        }
        catch (OperationCanceledException) when (batchTimeout.IsCancellationRequested &&
                                                 !context.CancellationToken.IsCancellationRequested)
        {
            // The filter lets only timer-caused cancellation reach this point. If the context
            // token is also cancelled, the exception propagates and no event is published.
            contextLogger.Debug("Azure Files batch timeout reached - more work remains");
            await context.Publish(new AzureFilesRetentionBatchCompletedEvent(message.Id));
        }
    }
}
