/*
 * Creates offline-drop targets and batches for the current task. Each batch is built from a target
 * id, the offline-drop endpoint, the current task id and the home directory. A target wraps its
 * batch together with the artifact store, artifact factory and file system.
 */
using System;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Tasks;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class OfflineDropTargetFactory
    {
        readonly ITaskContext taskContext;
        readonly IHomeConfiguration homeConfiguration;
        readonly IArtifactStore artifactStore;
        readonly IArtifactFactory artifactFactory;
        readonly IOctopusFileSystem fileSystem;

        public OfflineDropTargetFactory(ITaskContext taskContext, IHomeConfiguration homeConfiguration, IArtifactStore artifactStore, IArtifactFactory artifactFactory, IOctopusFileSystem fileSystem)
        {
            this.taskContext = taskContext;
            this.homeConfiguration = homeConfiguration;
            this.artifactStore = artifactStore;
            this.artifactFactory = artifactFactory;
            this.fileSystem = fileSystem;
        }

        /// <summary>
        /// Only offline-drop endpoints are accepted; any other endpoint type throws an ArgumentException.
        /// </summary>
        public OfflineDropTarget CreateTarget(ExecutionsMachine machine)
        {
            if (machine.Endpoint is not ExecutionsOfflineDropEndpoint offlineDropEndpoint) throw new ArgumentException("The endpoint is not supported");
            return new OfflineDropTarget(CreateBatch(machine.Id, offlineDropEndpoint), artifactStore, artifactFactory, fileSystem);
        }

        /// <summary>
        /// Needs no machine: the task id and home directory are read from the injected task context
        /// and home configuration each time it is called.
        /// </summary>
        public OfflineDropBatch CreateBatch(string targetId, ExecutionsOfflineDropEndpoint endpoint)
        {
            return new OfflineDropBatch(targetId, endpoint, taskContext.TaskId, homeConfiguration.HomeDirectory);
        }
    }
}
