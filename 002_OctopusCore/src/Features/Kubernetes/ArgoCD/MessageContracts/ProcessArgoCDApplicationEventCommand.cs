/*
 * Command that hands a raw ArgoCD application event, kept as a JSON string, to a handler along
 * with the gRPC client id of the gateway that sent it. The string is stored as given and is not
 * parsed here. The response can name the affected application's id.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Grpc;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ProcessArgoCDApplicationEventCommand : ICommand<ProcessArgoCDApplicationEventCommand, ProcessArgoCDApplicationEventResponse>
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected ProcessArgoCDApplicationEventCommand()
        {
        }

        public ProcessArgoCDApplicationEventCommand(string applicationEventJson, GrpcClientId gatewayClientId)
        {
            ApplicationEventJson = applicationEventJson;
            GatewayClientId = gatewayClientId;
        }
        
        [Required]
        public GrpcClientId GatewayClientId { get; set; } = null!;

        [Required]
        public string ApplicationEventJson { get; set; } = null!;
    }
    
    [MessageContract]
    public class ProcessArgoCDApplicationEventResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected ProcessArgoCDApplicationEventResponse()
        {

        }

        public ProcessArgoCDApplicationEventResponse(ArgoCDApplicationId argoCDApplicationId)
        {
            ArgoCDApplicationId = argoCDApplicationId;
        }
        
        /// <summary>
        /// Optional and privately settable. After the parameterless constructor it keeps its
        /// default value, so a response need not name any application.
        /// </summary>
        [Optional]
        public ArgoCDApplicationId ArgoCDApplicationId { get; private set; }
    }
}
