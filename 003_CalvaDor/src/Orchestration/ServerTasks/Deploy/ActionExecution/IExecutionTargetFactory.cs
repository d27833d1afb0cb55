/*
 * Builds execution targets for three kinds of endpoint. Kubernetes tentacle and ordinary tentacle
 * endpoints both give a TentacleExecutionTarget, while SSH gives an ISshBashExecutionTarget. Each
 * call is asynchronous and takes a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ExecutionTargets;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution
{
    public interface IExecutionTargetFactory
    {
        Task<TentacleExecutionTarget> CreateForKubernetesTentacle(ExecutionsMachine machine,
            ExecutionsKubernetesTentacleEndpoint kubernetesTentacleEndpoint,
            CancellationToken cancellationToken);

        /// <summary>
        /// Takes the general ExecutionsEndpoint and the IExecutionsTentacleEndpoint as separate
        /// arguments, so a caller must supply both.
        /// </summary>
        Task<TentacleExecutionTarget> CreateForTentacle(ExecutionsMachine machine,
            ExecutionsEndpoint endpoint,
            IExecutionsTentacleEndpoint tentacleEndpoint,
            CancellationToken cancellationToken);

        /// <summary>
        /// The SSH path is the only one here that takes a ScriptTicket.
        /// </summary>
        Task<ISshBashExecutionTarget> CreateForSsh(ExecutionsMachine machine,
            ScriptTicket scriptTicket,
            ExecutionsSshEndpoint sshEnd,
            CancellationToken cancellationToken);
    }
}
