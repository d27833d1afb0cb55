/*
 * Exposes four unary gRPC operations through which a Kubernetes monitor reports the resources it
 * watches: update, replace, sync, and delete of child resources. Each operation maps the request
 * to a command, sends it through the mediator with the call's cancellation token, and maps the
 * result to the matching response type. The service holds no state of its own beyond the mediator.
 */
using System.Threading.Tasks;
using Grpc.Core;
using Octopus.Observability.MessageContracts;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using Octopus.Observability.Mappers;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Observability.Services
{
    public class LiveStatusService : Octopus.Observability.MessageContracts.LiveStatusService.LiveStatusServiceBase
    {
        private readonly IMediator mediator;

        public LiveStatusService(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public override async Task<UpdateMonitoredResourcesResponse> UpdateMonitoredResources(UpdateMonitoredResourcesRequest request, ServerCallContext context)
        {
            // The MapCommand and MapResponse overloads are chosen by the request and result types,
            // so each method pairs with its own mapping.
            var command = LiveStatusServiceMapper.MapCommand(request);
            // Passing the call's token lets a client cancellation stop the command mid-flight.
            var result = await mediator.Do(command, context.CancellationToken);
            return LiveStatusServiceMapper.MapResponse(result);
        }

        public override async Task<ReplaceMonitoredResourcesResponse> ReplaceMonitoredResources(ReplaceMonitoredResourcesRequest request, ServerCallContext context)
        {
            var command = LiveStatusServiceMapper.MapCommand(request);
            var result = await mediator.Do(command, context.CancellationToken);
            return LiveStatusServiceMapper.MapResponse(result);
        }

        public override async Task<SyncMonitoredResourcesResponse> SyncMonitoredResources(SyncMonitoredResourcesRequest request, ServerCallContext context)
        {
            var command = LiveStatusServiceMapper.MapCommand(request);
            // Any exception from the mediator propagates and fails the gRPC call, because nothing
            // here catches it.
            var result = await mediator.Do(command, context.CancellationToken);
            return LiveStatusServiceMapper.MapResponse(result);
        }

        public override async Task<DeleteChildMonitoredResourcesResponse> DeleteChildMonitoredResources(DeleteChildMonitoredResourcesRequest request, ServerCallContext context)
        {
            // Same map, dispatch and map-back pattern, here for removing child resources.
            var command = LiveStatusServiceMapper.MapCommand(request);
            var result = await mediator.Do(command, context.CancellationToken);
            return LiveStatusServiceMapper.MapResponse(result);
        }

    }
}
