using System;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Files.Shares;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    /// <summary>
    /// Deletes a directory tree on an Azure file share.
    /// </summary>
    public interface IAzureFilesRecursiveDeleter
    {
        /// <summary>
        /// Deletes the specified directory and all sub-directories.
        /// </summary>
        /// <param name="parentDirectory">The parent directory.</param>
        /// <param name="directoryName">The name of the directory to delete.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/>.</param>
        /// <returns>A <see cref="Task"/>.</returns>
        /// <exception cref="ArgumentException">Thrown if the parent does not exist or if the directory does not exist.</exception>
        Task DeleteDirectory(ShareDirectoryClient parentDirectory, string directoryName, CancellationToken cancellationToken);
    }
}
