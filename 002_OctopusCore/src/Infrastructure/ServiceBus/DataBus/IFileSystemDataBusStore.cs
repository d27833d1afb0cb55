namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// A data bus store kept in a folder of the server's file system. The factory gives one per
    /// configured folder, in the order they are read from; the data bus and the retention handler
    /// use them as any other store.
    /// </summary>
    public interface IFileSystemDataBusStore : IDataBusStore
    {
    }
}
