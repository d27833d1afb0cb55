/*
 * Keeps a streaming connection from an ArgoCD gateway client open and turns the messages it sends
 * into live-status updates. Unlike the other gateway services, this one registers the connection
 * together with a message handler. For each message the handler is given, it maps the message and
 * the client id to an UpdateArgoCDLiveStatusResourcesCommand. It then dispatches that command
 * through a mediator resolved inside its own unit of work. The call lasts until the connection
 * manager reports completion, or until host shutdown or client cancellation cancels the wait.
 */
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using Microsoft.Extensions.Hosting;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using Octopus.Observability.Mappers;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public class ApplicationResourceService : Octopus.ArgoCD.Gateway.MessageContracts.ApplicationResourceService.ApplicationResourceServiceBase
{
    readonly IHostApplicationLifetime hostApplicationLifetime;
    readonly IStreamConnectionManager<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest> connectionManager;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ApplicationResourceService(IHostApplicationLifetime hostApplicationLifetime,
        IStreamConnectionManager<WatchApplicationResourcesResponse, WatchApplicationResourcesRequest> connectionManager,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.hostApplicationLifetime = hostApplicationLifetime;
        this.connectionManager = connectionManager;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public override async Task WatchApplicationResources(
        IAsyncStreamReader<WatchApplicationResourcesResponse> requestStream,
        IServerStreamWriter<WatchApplicationResourcesRequest> responseStream,
        ServerCallContext context
    )
    {
        // All Gateway Client authentication claims are provided via the HTTP context, not gRPC metadata.
        // https://learn.microsoft.com/en-us/aspnet/core/grpc/authn-and-authz?view=aspnetcore-9.0
        var httpContext = context.GetHttpContext();
        var user = httpContext.User;

        if (user is not ArgoCDGatewayGrpcClientPrincipal principal)
        {
            throw new RpcException(new Status(StatusCode.InvalidArgument, "No ArgoCDGateway principal found"));
        }

        // Either host shutdown or the client cancelling the call cancels this token, which stops
        // both registration and the wait.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostApplicationLifetime.ApplicationStopping, context.CancellationToken);

        var connectionId = StreamConnectionId.FromGrpcClientId(principal.ClientId);

        await connectionManager.AddConnection(connectionId, requestStream, responseStream,
            async (message, cancellationToken) =>
            {
                // Each message runs in a separate unit of work, and the mediator is resolved from
                // it. The method name is passed as that unit's name, and the handler's
                // cancellation token is passed in as well.
                await unitOfWorkExecutor.Execute<IMediator>(async (mediator, ct) =>
                    {
                        // The client id used here comes from the authenticated principal rather
                        // than from the message.
                        var command = UpdateArgoCDLiveStatusResourcesCommandMapper.MapCommand(principal.ClientId, message);
                        
                        await mediator.Do<UpdateArgoCDLiveStatusResourcesCommand, UpdateArgoCDLiveStatusResourcesResponse>(
                            command,
                            ct);
                    },
                    cancellationToken,
                    nameof(WatchApplicationResources));
            },
            cts.Token);

        // Returning would end the gRPC call, so this await keeps both the stream and its handler
        // alive.
        await connectionManager.WaitForConnectionCompletion(connectionId, cts.Token);
    }
}
