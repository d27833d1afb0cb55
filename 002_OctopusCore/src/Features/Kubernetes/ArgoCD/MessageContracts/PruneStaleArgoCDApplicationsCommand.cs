using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    /// <summary>
    /// Removes the stored applications of a gateway that the gateway no longer reports. The gateway
    /// is named by its gRPC client id; the ids are the application UIDs it still has.
    /// </summary>
    [MessageContract]
    public class PruneStaleArgoCDApplicationsCommand : ICommand<PruneStaleArgoCDApplicationsCommand, PruneStaleArgoCDApplicationsResponse>
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected PruneStaleArgoCDApplicationsCommand()
        {
        }

        public PruneStaleArgoCDApplicationsCommand(GrpcClientId gatewayClientId, IReadOnlyCollection<Guid> applicationIds)
        {
            GatewayClientId = gatewayClientId;
            ApplicationIds = applicationIds;
        }

        [Required]
        public GrpcClientId GatewayClientId { get; set; } = null!;

        [Required]
        public IReadOnlyCollection<Guid> ApplicationIds { get; set; } = [];
    }

    [MessageContract]
    public class PruneStaleArgoCDApplicationsResponse
    {
    }
}
