/*
 * Builds the facade used to talk to one Tentacle and wraps it in decorators. Create makes a fresh
 * configured TentacleClient for the endpoint, policy and proxy, and puts it in a
 * TentacleRemoteEndpointFacade tied to the current task id. It then layers a cancellation
 * decorator that uses the task context, plus an outer error-logging decorator carrying a context
 * string about the machine, task and policy. Any failure while building is logged against the
 * machine's logger and rethrown unchanged.
 */
using System;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Tasks;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Tentacles.Observability;
using Serilog;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Policies;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Orchestration.ServerTasks.TaskNaming;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    /// <summary>
    /// Creates a RemoteEndpointFacade that is short lived. An instance
    /// should be used for one unit of communication w/ the Tentacle
    /// e.g. one session of Script + Artifact collection...
    /// </summary>
    public class TentacleRemoteEndpointFacadeFactory : ITentacleRemoteEndpointFacadeFactory
    {
        readonly IHalibutRuntime halibut;
        readonly IArtifactFactory artifactFactory;
        readonly IArtifactStore artifactStore;
        readonly ITaskContext taskContext;
        readonly TaskName taskName;
        readonly ConfiguredTentacleClientFactory configuredTentacleClientFactory;

        public TentacleRemoteEndpointFacadeFactory(IHalibutRuntime halibut,
            IArtifactFactory artifactFactory,
            IArtifactStore artifactStore,
            ITaskContext taskContext,
            TaskName taskName,
            ConfiguredTentacleClientFactory configuredTentacleClientFactory)
        {
            this.halibut = halibut;
            this.artifactFactory = artifactFactory;
            this.artifactStore = artifactStore;
            this.taskContext = taskContext;
            this.taskName = taskName;
            this.configuredTentacleClientFactory = configuredTentacleClientFactory;
        }

        public IRemoteEndpointFacade Create(IExecutionsTentacleEndpoint tentacleEndpoint,
            MachinePolicy policy,
            Proxy proxy,
            ExecutionsMachine machine,
            ILogger loggerForMachine)
        {
            try
            {
                var facade = CreateBaseRemoteEndpointFacade(tentacleEndpoint, policy, proxy, loggerForMachine);
                // Error logging is outermost, so calls reach it first, then the cancellation
                // decorator, then the base facade.
                var withErrorLogging = new ErrorLoggingRemoteEndpointFacadeDecorator(
                    new RemoteEndpointFacadeCancellationTokenDecorator(facade, taskContext),
                    loggerForMachine.ForContext<ErrorLoggingRemoteEndpointFacadeDecorator>(),
                    e2ETestsAdditionalContextWorkaround(machine, policy));
                return withErrorLogging;
            }
            catch (Exception ex)
            {
                // The bare throw keeps the original exception and stack trace, so the caller still
                // sees the failure after it is logged here.
                loggerForMachine.Warning(ex, "Could not create tentacle remote endpoint facade.");
                throw;
            }
        }

        /// <summary>
        /// Joins optional health data, the running task name and whether the policy's RPC retry is
        /// enabled into one line, keeping the separating spaces even when a part is empty. For
        /// example, with no health status or check time and a task named Health, it yields "
        /// RunningTaskName: Health RPC Enabled on Policy: True". The check time is shown in UTC
        /// using the culture's default format.
        /// </summary>
        string e2ETestsAdditionalContextWorkaround(ExecutionsMachine machine, MachinePolicy policy)
        {
            return ""
                   + (machine.HealthStatus.HasValue ? "LatestHealthCheckStatus: " + machine.HealthStatus.ToString() : "")
                   + " "
                   + (machine.HealthLastChecked.HasValue ? "LastHealthCheck: " + machine.HealthLastChecked.Value.UtcDateTime.ToString() : "")
                   + " "
                   + "RunningTaskName: " + taskName.Name
                   + " "
                   + "RPC Enabled on Policy: " + policy.MachineRpcCallRetryPolicy.Enabled.ToString();
        }

        IRemoteEndpointFacade CreateBaseRemoteEndpointFacade(IExecutionsTentacleEndpoint endpoint, MachinePolicy policy, Proxy proxy, ILogger loggerForMachine)
        {
            var taskId = taskContext.TaskId.ToServerTaskId();
            // Each call creates a new client, which the returned facade owns and disposes; the
            // last argument tells the client whether the running task is a health check.
            var tentacleClient = configuredTentacleClientFactory.Create(endpoint, policy, proxy, halibut, loggerForMachine, taskName.IsHealthCheck());
            var result = new TentacleRemoteEndpointFacade(tentacleClient, taskId, artifactFactory, artifactStore);
            return result;
        }
    }
}
