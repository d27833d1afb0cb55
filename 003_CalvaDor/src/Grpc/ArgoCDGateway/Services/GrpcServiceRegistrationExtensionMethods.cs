/*
 * Maps all eight ArgoCD gateway gRPC services onto an endpoint route builder; call it during
 * endpoint setup so gateway clients can reach them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;

namespace CalvaDor.Grpc.ArgoCDGateway.Services;

public static class GrpcServiceRegistrationExtensionMethods
{
    public static void MapArgoCDGatewayGrpcServices(this IEndpointRouteBuilder builder)
    {
        // HealthService implements the InfoService contract.
        builder.MapGrpcService<HealthService>();
        builder.MapGrpcService<ApplicationEventService>();
        builder.MapGrpcService<PruneApplicationsService>();
        builder.MapGrpcService<ApplicationResourceService>();
        builder.MapGrpcService<ApplicationManifestsService>();
        builder.MapGrpcService<ResourceEventsService>();
        builder.MapGrpcService<PodLogsService>();
        builder.MapGrpcService<ApplicationSyncService>();
    }
}
