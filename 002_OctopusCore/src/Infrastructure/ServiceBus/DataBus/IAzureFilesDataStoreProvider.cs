namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// Returns the data bus store backed by Azure Files.
    /// </summary>
    public interface IAzureFilesDataStoreProvider
    {
        /// <summary>
        /// Gets the <see cref="IDataBusStore"/> for Azure Files.
        /// </summary>
        /// <returns>An <see cref="IDataBusStore"/>.</returns>
        IDataBusStore GetAzureFilesDataBusStore();
    }
}
