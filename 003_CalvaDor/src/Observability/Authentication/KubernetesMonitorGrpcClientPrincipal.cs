/*
 * Defines the principal that authenticated Kubernetes monitor gRPC clients carry, which grants
 * read and write permissions, and an extension that reads it back from a call's HTTP context user.
 */
using Grpc.Core;
using Octopus.Core.Resources;
using CalvaDor.Grpc.Authentication;
using CalvaDor.MessageContracts.Grpc;

namespace CalvaDor.Observability.Authentication
{
    public class KubernetesMonitorGrpcClientPrincipal : GrpcClientPrincipal
    {
        public override Permission[] Permissions { get; } = new[] { Permission.Read, Permission.Write };

        public KubernetesMonitorGrpcClientPrincipal(GrpcClientId clientId, string authenticationType) : base(clientId, authenticationType)
        {
        }
    }

    public static class ServerCallContextExtensionMethods
    {
        /// <summary>
        /// The `as` cast yields null when the user is missing or is some other principal type, so
        /// callers must check the result before use.
        /// </summary>
        public static KubernetesMonitorGrpcClientPrincipal? TryGetKubernetesMonitorGrpcClientPrincipal(this ServerCallContext context) => context.GetHttpContext().User as KubernetesMonitorGrpcClientPrincipal;
    }
}
