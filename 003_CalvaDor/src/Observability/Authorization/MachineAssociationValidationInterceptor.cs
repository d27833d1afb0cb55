/*
 * Intercepts unary gRPC calls and rejects any Kubernetes monitor request that names a cluster its
 * installation is not associated with. Streaming calls are not overridden, so they keep the base
 * interceptor behaviour.
 */
using System.Threading.Tasks;
using Grpc.Core;
using Grpc.Core.Interceptors;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Octopus.Observability.Features.Caching;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Observability.Authorization
{
    public class MachineAssociationValidationInterceptor : Interceptor
    {
        readonly KubernetesMonitorValidator kubernetesMonitorValidator;

        public MachineAssociationValidationInterceptor(KubernetesMonitorCache kubernetesMonitorCache)
        {
            // The validator is built here rather than injected, so it uses this interceptor's
            // cache instance.
            this.kubernetesMonitorValidator = new KubernetesMonitorValidator(kubernetesMonitorCache);
        }

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(
            TRequest request,
            ServerCallContext context,
            UnaryServerMethod<TRequest, TResponse> continuation)
        {
            // Endpoints marked with AllowAnonymous skip every check and go straight to the
            // handler.
            if (context.GetHttpContext().GetEndpoint()?.Metadata.GetMetadata<AllowAnonymousAttribute>() != null)
            {
                var anyonymousResponse = await continuation(request, context);
                return anyonymousResponse;
            }

            var principal = context.TryGetKubernetesMonitorGrpcClientPrincipal();
            // Callers that are not Kubernetes monitor principals are not validated here and pass
            // through.
            if (principal is not null)
            {
                var monitorIsValid = await kubernetesMonitorValidator.IsRequestValid(request, principal, context.CancellationToken);
                if (!monitorIsValid)
                {
                    // Throwing before `continuation` means the handler never runs and the client
                    // receives PermissionDenied.
                    throw new RpcException(new Status(StatusCode.PermissionDenied, "The Kubernetes Monitor tried to operate against a cluster it's not associated with."));
                }
            }

            return await continuation(request, context);
        }
    }
}
