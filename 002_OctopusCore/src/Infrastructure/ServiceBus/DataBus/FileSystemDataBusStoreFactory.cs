/*
 * Builds the ordered list of file system stores that readers try in turn. The primary
 * DataBusDirectory store is always first. A second store, rooted at the backward-compatibility
 * path under the cluster-shared location, is added only when that location is configured and the
 * path is not null. The list therefore holds one or two stores, and all of them share the same key
 * generator, logger and file system.
 */
using System.Collections.Generic;
using Octopus.Configuration;
using Octopus.Core.Configuration;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus
{
    public class FileSystemDataBusStoreFactory : IFileSystemDataBusStoreFactory
    {
        private readonly IOctopusPaths octopusPaths;
        private readonly DataBusKeyGenerator keyGenerator;
        private readonly ILogger logger;
        private readonly IOctopusFileSystem octopusFileSystem;

        public FileSystemDataBusStoreFactory(
            IOctopusPaths octopusPaths,
            DataBusKeyGenerator keyGenerator,
            ILogger logger,
            IOctopusFileSystem octopusFileSystem)
        {
            this.octopusPaths = octopusPaths;
            this.keyGenerator = keyGenerator;
            this.logger = logger;
            this.octopusFileSystem = octopusFileSystem;
        }

        /// <summary>
        /// Position in the list is the read priority: index 0 is the primary directory, and any
        /// later entry serves as a fallback location.
        /// </summary>
        public IReadOnlyList<IFileSystemDataBusStore> CreateFileSystemDataBusStoresInReadOrder()
        {
            var stores = new List<IFileSystemDataBusStore>();

            stores.Add(CreateStore(octopusPaths.DataBusDirectory));

            if (octopusPaths.IsExecutionsClusterSharedConfigured)
                if(octopusPaths.DataBusDirectoryUnderClusterSharedForBackwardsCompatibility is not null)
                    stores.Add(CreateStore(octopusPaths.DataBusDirectoryUnderClusterSharedForBackwardsCompatibility));

            return stores;
        }

        private IFileSystemDataBusStore CreateStore(string rootPath)
            => new FileSystemDataBusStore(keyGenerator, logger, octopusFileSystem, rootPath);
    }
}
