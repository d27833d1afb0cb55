/*
 * Holds the shared prefix for Kubernetes agent structured log property names.
 */
namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    internal static class LogConstants
    {
        public static readonly string LogContextNamespace = "octopus.kubernetes_agent";
    }
}
