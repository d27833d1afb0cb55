/*
 * Accepts a Kubernetes monitor's bidirectional resource-events stream. The server writes event
 * requests and receives the monitor's responses. Each response is mapped to a command that
 * modifies a resource events session and is sent through the mediator inside its own unit of work.
 * The call stays open until the connection completes, the client cancels or the host begins
 * stopping.
 */
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Events;
using Octopus.Observability.Mappers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Observability;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Services
{
    public class FetchEventsService : Octopus.Observability.MessageContracts.FetchEventsService.FetchEventsServiceBase
    {
        private readonly IHostApplicationLifetime hostApplicationLifetime;
        private readonly IStreamConnectionManager<FetchEventsResponse, FetchEventsRequest> connectionManager;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public FetchEventsService(IHostApplicationLifetime hostApplicationLifetime,
            IStreamConnectionManager<FetchEventsResponse, FetchEventsRequest> connectionManager,
            IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.hostApplicationLifetime = hostApplicationLifetime;
            this.connectionManager = connectionManager;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public override async Task FetchEvents(
            IAsyncStreamReader<FetchEventsResponse> clientResponseStream,
            IServerStreamWriter<FetchEventsRequest> serverRequestStream,
            ServerCallContext context)
        {
            var principal = context.GetHttpContext().User as KubernetesMonitorGrpcClientPrincipal;
            if (principal is null)
            {
                // Anything other than a Kubernetes monitor principal is refused with
                // InvalidArgument, and no connection is added.
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No Kubernetes Monitor principal found"));
            }

            // The linked token fires on application shutdown or client cancellation, whichever
            // comes first.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

            var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);
            // The connection is keyed by the principal's client id, and the wait below uses that
            // same id.
            await connectionManager.AddConnection(
                connectionId,
                clientResponseStream,
                serverRequestStream,
                async (message, cancellationToken) =>
                {
                    // Every received message gets its own unit of work, named after this method,
                    // with the handler's cancellation token.
                    await unitOfWorkExecutor.Execute(
                        async (IMediator mediator, CancellationToken ct) =>
                        {
                            // The mapper combines the message with the installation id taken from
                            // the authenticated principal, so a monitor can only affect sessions
                            // under its own installation id.
                            var command = EventsMapper.MapModifyResourceEventsSessionCommand(message, principal.ClientId.Value.ToKubernetesMonitorInstallationId());
                            await mediator.Do(command, ct);
                        },
                        cancellationToken,
                        nameof(FetchEvents));
                },
                cts.Token);

            // Awaiting completion keeps the server-streaming side alive, since the stream closes
            // when this method returns.
            await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
        }
    }
}
