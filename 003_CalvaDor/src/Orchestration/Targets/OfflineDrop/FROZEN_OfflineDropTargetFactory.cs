/*
 * Holds the services that offline-drop targets need and builds targets and their batches for an
 * executions machine. CreateTarget checks the machine's endpoint type, builds a batch through
 * CreateBatch and hands the new target the shared artifact store and file system. Each call
 * creates new target and batch objects, while the injected services are shared by all of them.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using CalvaDor.Orchestration.Targets.Artifacts;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Time;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class FROZEN_OfflineDropTargetFactory
    {
        private readonly IOctopusFileSystem fileSystem;
        private readonly IBundledPackageStore calamari;
        private readonly ITaskContext taskContext;
        private readonly IThrottledClusterWideMutex throttledClusterWideMutex;
        private readonly IClock clock;
        private readonly IHomeConfiguration homeConfiguration;
        private readonly IGenericPackageExtractor genericPackageExtractor;
        private readonly FROZEN_ArtifactStore artifactStore;

        public FROZEN_OfflineDropTargetFactory(IOctopusFileSystem fileSystem,
            IBundledPackageStore calamari,
            ITaskContext taskContext,
            IThrottledClusterWideMutex throttledClusterWideMutex,
            IClock clock,
            IHomeConfiguration homeConfiguration,
            IGenericPackageExtractor genericPackageExtractor,
            FROZEN_ArtifactStore artifactStore)
        {
            this.fileSystem = fileSystem;
            this.calamari = calamari;
            this.taskContext = taskContext;
            this.throttledClusterWideMutex = throttledClusterWideMutex;
            this.clock = clock;
            this.homeConfiguration = homeConfiguration;
            this.genericPackageExtractor = genericPackageExtractor;
            this.artifactStore = artifactStore;
        }

        public FROZEN_OfflineDropTarget CreateTarget(ExecutionsMachine machine)
        {
            // The pattern match both checks and casts the endpoint. Any other endpoint type, or a
            // null endpoint, throws ArgumentException before anything is built.
            if (machine.Endpoint is not ExecutionsOfflineDropEndpoint offlineDropEndpoint) throw new ArgumentException("The endpoint is not supported");
            // The machine's Id becomes the batch's target id.
            return new FROZEN_OfflineDropTarget(CreateBatch(machine.Id, offlineDropEndpoint), artifactStore, fileSystem);
        }

        public FROZEN_OfflineDropBatch CreateBatch(string targetId, ExecutionsOfflineDropEndpoint endpoint)
        {
            // Passes on the target id, the endpoint and every injected service except the artifact
            // store, which only the target uses.
            return new FROZEN_OfflineDropBatch(targetId, endpoint,
                fileSystem, calamari, taskContext, throttledClusterWideMutex, clock, homeConfiguration, genericPackageExtractor);
        }
    }
}
