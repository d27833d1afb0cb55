/*
 * Event carrying a full ArgoCD application snapshot when an application is deleted. The
 * constructor stores the resource as given, and the read-only property exposes that same object.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [System.Obsolete("This contract has been renamed to ArgoCDApplicationDeletedEventV2 so we dont need to pass around whole applications")]
    [MessageContract]
    public class ArgoCDApplicationDeletedEventV1 : IEvent
    {
        public ArgoCDApplicationDeletedEventV1(ArgoCDApplicationResource application)
        {
            Application = application;
        }

        [Required] 
        public ArgoCDApplicationResource Application { get; }
    }
}
