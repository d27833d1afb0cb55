using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Serilog;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCompleted
{
    /// <summary>
    /// Decides whether a completed server task still has the records the anomaly detector reads.
    /// Every "false" result is logged at Verbose only, so a skipped task leaves no trace at higher
    /// log levels.
    /// </summary>
    public class AnomalyDetectorDataAvailableVerifier : IAnomalyDetectorDataAvailableVerifier
    {
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IDocumentStore<Space, string> spaceDocumentStore;
        readonly IDocumentStore<Project, string> projectDocumentStore;
        readonly ILogger logger;

        public AnomalyDetectorDataAvailableVerifier(IDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<Space, string> spaceDocumentStore,
            IDocumentStore<Project, string> projectDocumentStore,
            ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.spaceDocumentStore = spaceDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.logger = logger;
        }

        public async Task<bool> DoesDataExistsForTheAnomalyDetectorToRun(ServerTaskId serverTaskId,
            CancellationToken cancellationToken)
        {
            // A task deleted after it finished is treated as "nothing to check" rather than an
            // error.
            var serverTask = await serverTaskDocumentStore.GetOrNullAsync(serverTaskId.Value, cancellationToken);
            if (serverTask == null)
            {
                logger.Verbose("Could not find ServerTask {ServerTask}, the Anomaly detector will not be run.", serverTaskId);
                return false;
            }

            // Task types outside this set are skipped before any space or project lookups are
            // made.
            if (!serverTask.IsServerTaskTypeSupportedByEEPS())
            {
                // Only servertask types that are supported by v2 are supported, and we will run the anomaly detector on.
                logger.Verbose("ServerTask {ServerTask} is not supported by EEPS, no need to run the anomaly detector", serverTaskId);
                return false;
            }

            // Only servertask types that are supported by v2 are supported, and we will run the anomaly detector on.
            // Note: it's possible for spaceId or projectId to not exist on executions V1, and there are also some tasks that are still run on v1
            // See: ExecutionsV2ServerTaskSelector
            // The user wants to run on V2, but the execution might still fall back to v1, so it's likely that we have some super old data we cannot run on that throws
            // Having the data check here allows us to have finer control, and alert us only if we that data was expected to not fall backto v1
            if (serverTask.SpaceId != null && await spaceDocumentStore.GetOrNullAsync(serverTask.SpaceId.Value, cancellationToken) == null)
            {
                logger.Verbose("Space {Space} for ServerTask {ServerTask} does not exists, so the anomaly detector will not be run", serverTask.SpaceId, serverTaskId);
                return false;
            }

            // As with the space, a null ProjectId passes this check. Only a project id that points
            // at a missing project stops the run.
            if (serverTask.ProjectId != null && await projectDocumentStore.GetOrNullAsync(serverTask.ProjectId.Value, cancellationToken) == null)
            {
                logger.Verbose("Project {Project} for ServerTask {ServerTask} does not exists, so the anomaly detector will not be run.", serverTask.ProjectId, serverTaskId);
                return false;
            }

            // True means the task exists, is a supported type, and any space or project it names
            // was found.
            return true;
        }
    }
}
