/*
 * Exposes URI templates for live status, Kubernetes resources and manifests, container logs and
 * resource events. Each one is produced by passing a relative template to the RouteBuilder stored
 * at construction. Most routes come in pairs: an untenanted path, and a tenanted one that puts a
 * tenants/{tenantId} segment where the untenanted one has untenanted.
 */
namespace Octopus.Core.Routes.Api
{
    public readonly struct ObservabilityRoutes
    {
        readonly RouteBuilder routeBuilder;
        public ObservabilityRoutes(RouteBuilder routeBuilder)
        {
            this.routeBuilder = routeBuilder;
        }

        public string LiveStatus => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/untenanted/livestatus");
        public string TenantedLiveStatus => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/livestatus");
        /// <summary>
        /// The sessionId segment is optional in URI template form. The same template therefore
        /// addresses both the sessions collection and one session, and ResourceEvents below has the
        /// same shape.
        /// </summary>
        public string ContainerLogs => routeBuilder.RouteForApi("observability/logs/sessions{/sessionId}");
        public string ArgoCDContainerLogs => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/untenanted/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/logs");
        public string TenantedArgoCDContainerLogs => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/argocdapplications/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/logs");
        public string ResourceEvents => routeBuilder.RouteForApi("observability/events/sessions{/sessionId}");
        /// <summary>
        /// Here sourceId sits under machines, whereas the ArgoCD log routes above place it under
        /// argocdapplications.
        /// </summary>
        public string KubernetesResource => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/untenanted/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}");
        public string TenantedKubernetesResource => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}");
        public string KubernetesResourceManifest => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/untenanted/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest");
        public string TenantedKubernetesResourceManifest => routeBuilder.RouteForApi("projects/{projectId}/environments/{environmentId}/tenants/{tenantId}/machines/{sourceId}/resources/{desiredOrKubernetesMonitoredResourceId}/manifest");
    }
}
