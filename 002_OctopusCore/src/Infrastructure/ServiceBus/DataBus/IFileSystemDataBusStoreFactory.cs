using System.Collections.Generic;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// Stores are searched in the returned order during read and write operations, so that order
    /// must not be changed.
    /// </summary>
    public interface IFileSystemDataBusStoreFactory
    {
        /// <summary>
        /// Creates the file system data bus stores in the order that they should be selected during read or write operations.
        /// </summary>
        /// <returns>A list of <see cref="IFileSystemDataBusStore" />.</returns>
        IReadOnlyList<IFileSystemDataBusStore> CreateFileSystemDataBusStoresInReadOrder();
    }
}
