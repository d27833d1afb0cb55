/*
 * Keeps the shared services and builds a new OfflineDropBatch and OfflineDropWorker for each
 * endpoint. Each worker therefore carries its own endpoint's drop folder, directories and
 * encryption password, while the file system, bundled Calamari store, task context, mutex and
 * clock are shared.
 */
using Octopus.Core.Model.Environments.Endpoints;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Time;
using Octopus.Worker.Common;

namespace Octopus.Worker.OfflineDrop
{
    public class OfflineDropWorkerFactory
    {
        readonly IOctopusFileSystem fileSystem;
        readonly IBundledPackageStore calamari;
        readonly AppVersion appVersion;
        readonly ITaskContext taskContext;
        readonly IClusterWideMutex clusterWideMutex;
        readonly IClock clock;

        public OfflineDropWorkerFactory(IOctopusFileSystem fileSystem, IBundledPackageStore calamari, AppVersion appVersion, ITaskContext taskContext, IClusterWideMutex clusterWideMutex, IClock clock)
        {
            this.fileSystem = fileSystem;
            this.calamari = calamari;
            this.appVersion = appVersion;
            this.taskContext = taskContext;
            this.clusterWideMutex = clusterWideMutex;
            this.clock = clock;
        }

        /// <summary>
        /// Nothing is cached, so each call reads the endpoint's current settings.
        /// </summary>
        public OfflineDropWorker CreateWorker(OfflineDropEndpoint endpoint)
        {
            return new OfflineDropWorker(new OfflineDropBatch(endpoint, fileSystem, calamari, taskContext, clusterWideMutex, clock), appVersion);
        }
    }
}
