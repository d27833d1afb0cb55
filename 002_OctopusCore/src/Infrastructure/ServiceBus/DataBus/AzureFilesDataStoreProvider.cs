/*
 * Builds an Azure Files-backed data bus store from environment settings, at most once per provider
 * instance. The constructor wraps CreateStore in a Lazy, so the environment is read and the
 * ShareClient is built on the first GetAzureFilesDataBusStore call. Every later call returns that
 * cached result, including null. Null means no storage account name was set or setup threw, and
 * callers must treat null as "Azure Files not in use". The store receives the shared key generator
 * and a directory purger that are built here.
 */
using Azure.Identity;
using Azure.Storage.Files.Shares;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public class AzureFilesDataStoreProvider : IAzureFilesDataStoreProvider
{
    const string StorageAccountNameEnvironmentVariable = "OCTOPUS__AzureStorageAccountName";
    const string FileShareNameEnvironmentVariable = "OCTOPUS__AzureFileShareName";
    const string DefaultShareName = "octopus-databus";

    readonly ILogger logger;
    readonly DataBusKeyGenerator keyGenerator;
    readonly Lazy<IDataBusStore?> lazyStore;

    public AzureFilesDataStoreProvider(
        ILogger logger,
        DataBusKeyGenerator keyGenerator)
    {
        this.logger = logger;
        this.keyGenerator = keyGenerator;
        // The default Lazy mode runs CreateStore only once even under concurrent first calls. A
        // null result is cached too, so setting the environment variables later has no effect on
        // this instance.
        lazyStore = new Lazy<IDataBusStore?>(CreateStore);
    }

    public IDataBusStore? GetAzureFilesDataBusStore() => lazyStore.Value;

    IDataBusStore? CreateStore()
    {
        var storageAccountName = Environment.GetEnvironmentVariable(StorageAccountNameEnvironmentVariable);
        if (string.IsNullOrEmpty(storageAccountName))
        {
            logger.Information("Azure storage account name not provided, Azure Files SDK will not be used");
            return null;
        }

        // Only an unset variable falls back to the default share. A variable that is set but empty
        // is used as-is, unlike the account-name check above.
        var shareName = Environment.GetEnvironmentVariable(FileShareNameEnvironmentVariable) ?? DefaultShareName;
        logger.Information("Setting up Azure Files SDK for storage account '{StorageAccount}', share '{ShareName}'", storageAccountName, shareName);

        var shareUrl = $"https://{storageAccountName}.file.core.windows.net/{shareName}";

        try
        {
            // Tries workload identity first and falls back to an Azure CLI login.
            var credential = new ChainedTokenCredential(new WorkloadIdentityCredential(),
                new AzureCliCredential());
            // Token-based (OAuth) access to Azure file shares requires a ShareTokenIntent; Backup
            // is the intent chosen here.
            var clientOptions = new ShareClientOptions(ShareClientOptions.ServiceVersion.V2026_02_06)
            {
                ShareTokenIntent = Azure.Storage.Files.Shares.Models.ShareTokenIntent.Backup
            };

            var shareClient = new ShareClient(new Uri(shareUrl), credential, clientOptions);
            var deleter = new AzureFilesDirectoryPurger(logger);

            return new AzureFilesDataBusStore(shareClient, logger, keyGenerator, deleter);
        }
        catch (Exception ex)
        {
            // A failure ends up as null, like a missing configuration. Because of the Lazy, it is
            // not retried.
            logger.Error(ex, "Unexpected error while configuring Azure Files connection.");
            return null;
        }
    }
}
