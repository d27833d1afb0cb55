using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Model.ServerTasks.ArgoCDGatewayHealthCheck
{
    /// <summary>
    /// The protected constructor forces callers through the factories; a null gateway id means all
    /// gateways.
    /// </summary>
    public class ArgoCDGatewayHealthCheckTaskArguments
    {
        protected ArgoCDGatewayHealthCheckTaskArguments()
        {
        }

        public ArgoCDGatewayId? ArgoCDGatewayId { get; private set; }

        /// <summary>
        /// To be used when we want to do a health check across all Argo CD gateways
        /// </summary>
        /// <returns>new instance of <see cref="ArgoCDGatewayHealthCheckTaskArguments" /> for all Argo CD gateways</returns>
        public static ArgoCDGatewayHealthCheckTaskArguments ForAll()
        {
            return new ArgoCDGatewayHealthCheckTaskArguments();
        }

        /// <summary>
        /// To be used when we want to do ad hoc health check on single Argo CD gateway
        /// (used in the user interface)
        /// </summary>
        /// <param name="gateway"></param>
        /// <returns>new instance of <see cref="ArgoCDGatewayHealthCheckTaskArguments" /> for given Argo CD gateway</returns>
        public static ArgoCDGatewayHealthCheckTaskArguments ForSingleGateway(ArgoCDGateway gateway)
        {
            return new ArgoCDGatewayHealthCheckTaskArguments
            {
                ArgoCDGatewayId = gateway.Id
            };
        }
    }
}
