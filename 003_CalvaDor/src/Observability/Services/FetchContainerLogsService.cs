/*
 * Accepts a Kubernetes monitor's bidirectional container-log stream. On this stream the server
 * writes log requests and reads back the monitor's responses. Each inbound response is mapped to a
 * command that modifies a container log session and is sent through the mediator inside a fresh
 * unit of work. The call stays open until the connection completes, the client cancels or the host
 * begins stopping.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.ContainerLogs;
using Octopus.Observability.Mappers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Services
{
    public class FetchContainerLogsService : Octopus.Observability.MessageContracts.FetchContainerLogsService.FetchContainerLogsServiceBase
    {
        private readonly IHostApplicationLifetime hostApplicationLifetime;
        private readonly IStreamConnectionManager<FetchContainerLogsResponse, FetchContainerLogsRequest> connectionManager;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public FetchContainerLogsService(IHostApplicationLifetime hostApplicationLifetime,
            IStreamConnectionManager<FetchContainerLogsResponse, FetchContainerLogsRequest> connectionManager,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.hostApplicationLifetime = hostApplicationLifetime;
            this.connectionManager = connectionManager;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public override async Task FetchContainerLogs(
            IAsyncStreamReader<FetchContainerLogsResponse> clientResponseStream,
            IServerStreamWriter<FetchContainerLogsRequest> serverRequestStream,
            ServerCallContext context)
        {
            var principal = context.GetHttpContext().User as KubernetesMonitorGrpcClientPrincipal;
            if (principal is null)
            {
                // A caller without a Kubernetes monitor principal is rejected with InvalidArgument
                // before its stream is registered.
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No Kubernetes Monitor principal found"));
            }

            // Linking the host's stopping token with the call's token lets a shutdown or a client
            // disconnect end both registration and the wait.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

            var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);
            // The stream types are reversed from the command stream: the client sends responses
            // and the server sends requests.
            await connectionManager.AddConnection(
                connectionId,
                clientResponseStream,
                serverRequestStream,
                async (message, cancellationToken) =>
                {
                    // A separate unit of work is opened for every inbound message, named after
                    // this method, so each session change runs on its own.
                    await unitOfWorkExecutor.Execute(
                        async (IMediator mediator, CancellationToken ct) =>
                        {
                            // The installation id comes from the authenticated principal, not the
                            // message, which ties every session change to the connected monitor.
                            var command = ContainerLogsMapper.MapModifyContainerLogSessionCommand(message, principal.ClientId.Value.ToKubernetesMonitorInstallationId());
                            await mediator.Do(command, ct);
                        },
                        cancellationToken,
                        nameof(FetchContainerLogs));
                },
                cts.Token);

            // Holds the gRPC call open, because returning would end the server side of the stream.
            await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
        }
    }
}
