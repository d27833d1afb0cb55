using System.Diagnostics;
using NodaTime;
using NServiceBus.DataBus;
using Octopus.Core.Infrastructure.ServiceBus.OpenTelemetry;
using Octopus.Core.Security.MasterKey;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

/// <summary>
/// Claim-check store: every payload is encrypted before it is written to the single primary store,
/// and reads try each store in priority order until one succeeds.
/// </summary>
public class OctopusDataBus(
    IMasterKeyEncryption masterKeyEncryption,
    ILogger logger,
    DataBusKeyGenerator keyGenerator,
    PreferAzureFileShareSdkForDataBusFeatureToggle preferAzureFileShareSdk,
    IFileSystemDataBusStoreFactory fileSystemStoreFactory,
    IAzureFilesDataStoreProvider azureFilesDataStoreProvider) : IDataBus, NServiceBus.ClaimCheck.IClaimCheck
{
    // NServiceBus 7.0.1's data bus members carry no token: each forwards to the member below.
    Task IDataBus.Start() => Start();
    Task<Stream> IDataBus.Get(string key) => Get(key);
    Task<string> IDataBus.Put(Stream stream, TimeSpan timeToBeReceived) => Put(stream, timeToBeReceived);

    private static readonly Duration MaxMessageTimeToLive = Duration.FromDays(90);

    private IDataBusStore? AzureFileStore => azureFilesDataStoreProvider.GetAzureFilesDataBusStore();

    /// <summary>
    /// Returns the stores in priority order for reads. File system stores are built fresh each time
    /// to ensure newly-mounted volumes (e.g. NFS re-mount) are discovered without a process restart.
    /// </summary>
    private async Task<IReadOnlyList<IDataBusStore>> BuildOrderedStores(CancellationToken cancellationToken)
    {
        var azureStore = AzureFileStore;
        var fsStores = fileSystemStoreFactory.CreateFileSystemDataBusStoresInReadOrder().Cast<IDataBusStore>().ToList();

        if (azureStore is null)
            return fsStores;

        // The toggle decides order only; both kinds of store stay in the list, so a read missed by
        // one is still tried against the other.
        if (await preferAzureFileShareSdk.IsEnabled(cancellationToken))
        {
            // Azure first, file system stores as fallback
            return [azureStore, ..fsStores];
        }
        else
        {
            // File share first, Azure Files SDK as fallback
            return [..fsStores, azureStore];
        }
    }

    private async Task<IDataBusStore> GetPrimaryStore(CancellationToken cancellationToken)
    {
        var stores = await BuildOrderedStores(cancellationToken);
        // Writes always go to the first store in read order, so a payload is normally found on the
        // first read attempt while the toggle stays unchanged.
        return stores.First();
    }

    public async Task Start(CancellationToken cancellationToken = default)
    {
        // Brings in the Azure Files store on startup, if it is available. FileSystem stores are read and built fresh for each get/put
        var stores = await BuildOrderedStores(cancellationToken);
        // Built once at startup for the log only; each Get and Put rebuilds the list, so this
        // snapshot can go stale after a remount or toggle change.
        var storeNames = string.Join(", ", stores.Select(s => s.GetType().Name));
        var isAzurePreferred = await preferAzureFileShareSdk.IsEnabled(cancellationToken);
        logger.Information("Starting OctopusDataBus. Stores in priority order: [{Stores}]. Azure Files Preferred? {IsAzurePreferred}",
            storeNames, isAzurePreferred);
    }

    public async Task<Stream> Get(string key, CancellationToken cancellationToken = default)
    {
        using var activity = ServiceBusActivitySource.Source.StartActivity($"OctopusDataBus.{nameof(Get)}", ActivityKind.Internal);

        var stores = await BuildOrderedStores(cancellationToken);

        activity?.AddTag("octopus_data_bus.get.store_count", stores.Count);
        activity?.AddTag("octopus_data_bus.get.is_azurefilessdk_preferred",
            await preferAzureFileShareSdk.IsEnabled(cancellationToken));
        activity?.AddTag("octopus_data_bus.get.primary_source", stores.First().GetType().Name);

        logger.Debug("Reading data bus stream for key '{Key}' across {StoreCount} store(s).", key, stores.Count);

        // The Azure Files SDK throws ArgumentException when the file size exceeds its transfer
        // buffer limit (default 100 MB). In that case, fall through to the file system store.
        for (var i = 0; i < stores.Count; i++)
        {
            try
            {
                // Attempt to read from the current store
                var encryptedStream = await stores[i].Read(key, cancellationToken);
                // We can read from the current store, so we will decrypt the stream, yield and exit
                return await DecryptStream(encryptedStream, cancellationToken);
            }
            catch (Exception ex) when (i < stores.Count - 1)
            {
                // Unexpected error from the current store, or a potentially expected error if Azure Files
                // couldn't read the file due to size, so proceed to the next available store
                logger.Error(ex, "Error reading {Key} from {Store}, trying next store.", key, stores[i].GetType().Name);
            }
        }
        // This could only be hit if we literally had no stores, so this exception message is a defensive measure
        // and if thrown should not be expected during normal use
        throw new InvalidOperationException("No data bus stores available.");
    }

    public async Task<string> Put(Stream stream, TimeSpan timeToBeReceived, CancellationToken cancellationToken = default)
    {
        using var activity = ServiceBusActivitySource.Source.StartActivity($"OctopusDataBus.{nameof(Put)}", ActivityKind.Internal);

        // Logs only and continues; the payload is still stored with the 90 day cap applied through
        // the key.
        if (timeToBeReceived == TimeSpan.MaxValue)
        {
            logger.Error(
                "TTBR of a message is at maximum - it looks like this isn't being caught by DataBusMessageExpirationBehaviour.  This may result in large databus growth.");
        }

        // The key is derived from the message TTBR capped at MaxMessageTimeToLive, so even a
        // TimeSpan.MaxValue TTBR yields a key bounded by 90 days.
        var key = keyGenerator.GenerateKey(Duration.FromTimeSpan(timeToBeReceived), MaxMessageTimeToLive);
        // The whole ciphertext is buffered in memory before a store is chosen, so payload size is
        // bounded by available memory.
        var encryptedStream = await EncryptStream(stream, cancellationToken);

        var primary = await GetPrimaryStore(cancellationToken);
        activity?.AddTag("octopus_data_bus.put.primary_source", primary.GetType().Name);

        await primary.Write(key.FullPath, encryptedStream, cancellationToken);
        return key.FullPath;
    }

    // Blobs are always written encrypted, including to the file system store. This avoids the chance of
    // plaintext blobs being written in the wrong places in a few scenarios.
    // If that chance rises, or the threat profile changes (worry about malevolent internals) then we
    // might need to revisit this
    
    private async Task<MemoryStream> EncryptStream(
        Stream stream,
        CancellationToken cancellationToken)
    {
        using var activity = ServiceBusActivitySource.Source.StartActivity($"OctopusDataBus.{nameof(EncryptStream)}", ActivityKind.Internal);

        activity?.AddTag("octopus_data_bus.plaintext_size_bytes", stream.Length);

        var encryptedStream = new MemoryStream();
        // The true argument is passed alongside encryptedStream so that disposing the encrypting
        // wrapper does not also dispose the buffer returned to the caller.
        var encryptingStream = masterKeyEncryption.WriteCiphertextTo(encryptedStream, true);
        try
        {
            await stream.CopyToAsync(encryptingStream, 32768, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // The encrypting stream must be disposed before the length is read or the position
            // reset, so that any trailing ciphertext is flushed into encryptedStream.
            if (encryptingStream is not null)
            {
                await encryptingStream.DisposeAsync();
            }
        }

        activity?.AddTag("octopus_data_bus.encrypted_size_bytes", encryptedStream.Length);

        // Rewound so the store writes from the first byte; without it the write would see an empty
        // stream.
        encryptedStream.Seek(0L, SeekOrigin.Begin);
        
        return encryptedStream;
    }

    private async Task<MemoryStream> DecryptStream(Stream encryptedStream,
        CancellationToken cancellationToken)
    {
        using var activity = ServiceBusActivitySource.Source.StartActivity($"OctopusDataBus.{nameof(DecryptStream)}", ActivityKind.Internal);

        activity?.AddTag("octopus_data_bus.encrypted_size_bytes", encryptedStream.Length);

        var memoryStream = new MemoryStream();
        // masterKeyEncryption can read both ciphertext and if it didn't start with the marker
        // it will read as plaintext
        var decryptedStream = masterKeyEncryption.ReadAsPlaintext(encryptedStream, false);
        try
        {
            // The decrypted payload is copied fully into memory so the store's stream can be
            // released before the caller reads.
            await decryptedStream.CopyToAsync(memoryStream, cancellationToken);
        }
        finally
        {
            if(decryptedStream is not null)
            {
                await decryptedStream.DisposeAsync();
            }
        }

        activity?.AddTag("octopus_data_bus.plaintext_size_bytes", memoryStream.Length);

        // Rewound so the caller reads from the start of the plaintext.
        memoryStream.Seek(0L, SeekOrigin.Begin);

        return memoryStream;
    }
}
