/*
 * Wraps a Kubernetes monitor status as a case-insensitive string type for resources, and converts
 * it to and from the model enum of the same name.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.TinyTypes;

namespace Octopus.Core.Resources.Endpoints
{
    public class KubernetesMonitorStatus : CaseInsensitiveStringTinyType
    {
        public KubernetesMonitorStatus(string value) : base(value)
        { }

        /// <summary>
        /// Each of these accessors builds a new instance on every read, so compare statuses by
        /// value, not by reference.
        /// </summary>
        public static KubernetesMonitorStatus NotRegistered => new KubernetesMonitorStatus("NotRegistered");
        public static KubernetesMonitorStatus Offline => new KubernetesMonitorStatus("Offline");
        public static KubernetesMonitorStatus Online => new KubernetesMonitorStatus("Online");
    }

    public static class KubernetesMonitorStatusResourceExtensionMethods
    {
        public static KubernetesMonitorStatus ToKubernetesMonitorStatusResource(this Core.Model.Machines.Endpoints.KubernetesMonitorStatus upgradeStatus)
        {
            return new KubernetesMonitorStatus(upgradeStatus.ToString());
        }

        public static Core.Model.Machines.Endpoints.KubernetesMonitorStatus ToKubernetesMonitorStatus(this KubernetesMonitorStatus upgradeStatus)
        {
            // Reverses the method above: the resource value is the enum member's name taken from
            // ToString, and ToEnum parses it back.
            return upgradeStatus.Value.ToEnum<Core.Model.Machines.Endpoints.KubernetesMonitorStatus>();
        }
    }
}
