namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// A data bus store kept in an Azure file share. The provider gives at most one, built on first
    /// use; the data bus and the retention handler use it as any other store.
    /// </summary>
    public interface IAzureFilesDataBusStore : IDataBusStore
    {
    }
}
