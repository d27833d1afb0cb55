/*
 * Message-contract event saying a Kubernetes monitor was deleted; it carries the whole monitor
 * resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Observability;

namespace Octopus.Core.Resources.KubernetesMonitors.Events
{
    [MessageContract]
    public class KubernetesMonitorDeletedEvent : IEvent
    {
        /// <summary>
        /// This protected constructor leaves KubernetesMonitor null; only the public constructor
        /// sets it.
        /// </summary>
        protected KubernetesMonitorDeletedEvent()
        {
        }

        public KubernetesMonitorDeletedEvent(KubernetesMonitorResource kubernetesMonitor)
        {
            KubernetesMonitor = kubernetesMonitor;
        }

        [Required]
        public KubernetesMonitorResource KubernetesMonitor { get; }
    }
}
