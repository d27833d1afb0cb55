/*
 * Serves the long-lived command stream for a Kubernetes monitor. The call registers the monitor's
 * bidirectional stream with the shared connection manager under an id derived from its client id.
 * It then replays desired resources for every stored monitor record with that client id, each
 * inside a unit of work. Finally it holds the call open until the connection completes, the client
 * cancels or the host begins stopping. The handler registered for inbound messages does nothing,
 * so the stream serves only for the server to push commands.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Extensions;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Observability;
using Octopus.Core.Persistence;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Services
{
    public class CommandsService : Octopus.Observability.MessageContracts.CommandsService.CommandsServiceBase
    {
        private readonly IHostApplicationLifetime hostApplicationLifetime;
        private readonly IStreamConnectionManager<ClientToServerStream, ServerToClientStream> connectionManager;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public CommandsService(IStreamConnectionManager<ClientToServerStream, ServerToClientStream> connectionManager,
            IHostApplicationLifetime hostApplicationLifetime,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.hostApplicationLifetime = hostApplicationLifetime;
            this.connectionManager = connectionManager;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public override async Task SubscribeToCommands(
            IAsyncStreamReader<ClientToServerStream> requestStream,
            IServerStreamWriter<ServerToClientStream> responseStream,
            ServerCallContext context)
        {
            var principal = context.GetHttpContext().User as KubernetesMonitorGrpcClientPrincipal;
            if (principal is null)
            {
                // Callers without a Kubernetes monitor principal are refused with InvalidArgument
                // before any connection is registered.
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No Kubernetes Monitor principal found"));
            }

            // The linked token cancels when either the application starts stopping or the client's
            // call is cancelled, and it is shared by registration, rehydration and the wait.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

            var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);
            // The inbound handler returns a completed task, so messages the monitor sends on this
            // stream are discarded.
            await connectionManager.AddConnection(
                connectionId,
                requestStream,
                responseStream,
                (_, __) => Task.CompletedTask,
                cts.Token);

            // Rehydration is awaited before the wait, so an exception here ends the call before
            // the stream is held open.
            await RehydrateDesiredResources(principal.ClientId.Value.ToKubernetesMonitorInstallationId(), cts.Token);

            // Returning from this method ends the server side of the gRPC stream, so this wait is
            // what keeps the connection alive.
            await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
        }

        // Send cached Desired Resources after initial connection
        async Task RehydrateDesiredResources(KubernetesMonitorInstallationId installationId, CancellationToken cancellationToken)
            => await unitOfWorkExecutor.Execute(
                async (
                    IReadOnlyDocumentStore<KubernetesMonitor, KubernetesMonitorId> kubernetesMonitorStore,
                    IMediator mediator,
                    CancellationToken ct) =>
                {
                    // Stored monitor records are keyed by gRPC client id, so the installation id
                    // is converted back to compare against them.
                    var grpcClientId = installationId.ToGrpcClientId();
                    var kubernetesMonitors = await kubernetesMonitorStore.Query()
                        .Where(a => a.GrpcClientId == grpcClientId)
                        .ToListAsync(ct);
                    // If no records match, no commands are sent. If several match, each gets its
                    // own command, dispatched one after another.
                    foreach (var kubernetesMonitor in kubernetesMonitors)
                    {
                        // Each command carries that record's own installation id, space id and
                        // machine id rather than values from the principal.
                        var command = new RehydrateDesiredResourcesCommand(kubernetesMonitor.InstallationId, kubernetesMonitor.SpaceId, kubernetesMonitor.MachineId);
                        await mediator.Do(command, cancellationToken);
                    }
                },
                cancellationToken,
                nameof(RehydrateDesiredResources)
            );
    }
}
