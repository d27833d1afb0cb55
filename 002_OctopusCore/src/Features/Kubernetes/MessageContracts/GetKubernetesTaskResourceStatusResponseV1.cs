/*
 * Message that carries a task's Kubernetes resource status back in answer to
 * GetKubernetesTaskResourceStatusRequestV1.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.MessageContracts
{
    [MessageContract]
    public class GetKubernetesTaskResourceStatusResponseV1
    {
        protected GetKubernetesTaskResourceStatusResponseV1()
        {
        }

        public GetKubernetesTaskResourceStatusResponseV1(KubernetesTaskResourceStatusResource resourcesStatus)
        {
            ResourcesStatus = resourcesStatus;
        }

        /// <summary>
        /// Marked Required for validation; the public constructor takes it as its only argument.
        /// </summary>
        [Required]
        public KubernetesTaskResourceStatusResource ResourcesStatus { get; set; }
    }
}
