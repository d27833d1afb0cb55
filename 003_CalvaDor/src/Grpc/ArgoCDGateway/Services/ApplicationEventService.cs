/*
 * Receives one ArgoCD application event per unary gRPC call from an authenticated gateway client.
 * It passes the event's JSON payload, tagged with the caller's client id, to the mediator as a
 * command. The call returns an empty response once that command has completed.
 */
using System.Threading.Tasks;
using Grpc.Core;
using Octopus.ArgoCD.Gateway.MessageContracts;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Grpc.ArgoCDGateway.Services
{
    public class ApplicationEventService : Octopus.ArgoCD.Gateway.MessageContracts.ApplicationEventService.ApplicationEventServiceBase
    {
        private readonly IMediator mediator;
        public ApplicationEventService(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public override async Task<ApplicationEventUpdateResponse> ApplicationEventUpdate(ApplicationEventUpdateRequest request, ServerCallContext context)
        {
            // All Gateway Client authentication claims are provided via the HTTP context, not gRPC metadata.
            // https://learn.microsoft.com/en-us/aspnet/core/grpc/authn-and-authz?view=aspnetcore-9.0
            var httpContext = context.GetHttpContext();
            var user = httpContext.User;

            // Any other principal, including a monitor client or a plain unauthenticated user, is
            // rejected with InvalidArgument before the payload is touched.
            if (user is not ArgoCDGatewayGrpcClientPrincipal principal)
            {
                throw new RpcException(new Status(StatusCode.InvalidArgument, "No ArgoCD Gateway principal found"));
            }

            // Awaited, so a failure in the command handler fails the call instead of returning an
            // empty success.
            await mediator.Do<ProcessArgoCDApplicationEventCommand, ProcessArgoCDApplicationEventResponse>(
                new ProcessArgoCDApplicationEventCommand(request.EventPayloadJson, principal.ClientId), cancellationToken: context.CancellationToken);

            return new ApplicationEventUpdateResponse();
        }
    }
}
