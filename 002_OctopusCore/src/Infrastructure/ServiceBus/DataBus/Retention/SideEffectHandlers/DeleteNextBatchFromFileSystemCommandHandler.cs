/*
 * Handles one batch of file-system retention. It deletes directories older than the message's
 * cutoff from each file-system store in turn, all under one token bounded by the batch duration.
 * When every store finishes, it publishes the retention-completed event. A timer-caused
 * cancellation with the context still live publishes a batch-completed event instead. Other
 * exceptions propagate to NServiceBus.
 */
using NServiceBus;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.MessageContracts.ServiceBus.DataBusRetention;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus.Retention.SideEffectHandlers;

[Endpoint(EndpointNames.MessageBusEndpoint)]
public class DeleteNextBatchFromFileSystemCommandHandler : IHandleMessages<DeleteNextBatchFromFileSystemCommand>
{
    readonly IFileSystemDataBusStoreFactory fileSystemStoreFactory;
    readonly ILogger logger;

    public DeleteNextBatchFromFileSystemCommandHandler(IFileSystemDataBusStoreFactory fileSystemStoreFactory, ILogger logger)
    {
        this.fileSystemStoreFactory = fileSystemStoreFactory; 
        this.logger = logger;
    }

    public async Task Handle(DeleteNextBatchFromFileSystemCommand message, IMessageHandlerContext context)
    {
        var contextLogger = logger
            .WithTheAbilityToEnableMonitoringFor(LogMessageKeys.DatabusRetention)
            .ForContext("JobId", message.Id)
            .ForContext("DataBusStore", "FileSystemDataBusStore");

        contextLogger.Debug("Processing FileSystem batch deletion for files before {DeleteBefore}", message.DeleteBefore);
        
        using var batchTimeout = new CancellationTokenSource(message.BatchDuration.ToTimeSpan());
        // Either the batch timer or the message context's cancellation stops the deletion.
        var combined = CancellationTokenSource.CreateLinkedTokenSource(
            batchTimeout.Token,
            context.CancellationToken
        );

        try
        {
            var fileSystemStores = fileSystemStoreFactory.CreateFileSystemDataBusStoresInReadOrder();
            // The stores share one token and run in sequence. If time runs out on an early store,
            // later stores are not reached in this batch, and the completed event is published
            // only after every store finishes.
            foreach (var fileSystemDataBusStore in fileSystemStores)
            {
                await fileSystemDataBusStore.DeleteDirectoriesOlderThan(message.DeleteBefore, combined.Token);
            }

            contextLogger.Information("FileSystem retention completed - all directories deleted");
            await context.Publish(new FileSystemRetentionCompletedEvent(message.Id));
        }
        catch (OperationCanceledException)
        when (batchTimeout.IsCancellationRequested && !context.CancellationToken.IsCancellationRequested)
        {
            // This point is reached only when the batch timer fired and the context token was not
            // cancelled.
            contextLogger.Debug("FileSystem batch timeout reached - more work remains");
            await context.Publish(new FileSystemRetentionBatchCompletedEvent(message.Id));
        }
    }
}
