/*
 * Chaining helpers for the Kubernetes script command builder: each returns the same builder after
 * optionally applying an image configuration or translating the auth context.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Client.Scripts.Models.Builders;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.Builders
{
    public static class ExecuteKubernetesScriptCommandBuilderExtensionMethods
    {
        public static ExecuteKubernetesScriptCommandBuilder WithOptionalKubernetesImageConfiguration(this ExecuteKubernetesScriptCommandBuilder builder, KubernetesImageConfiguration kubernetesImageConfiguration)
        {
            // A null configuration leaves the builder unchanged instead of failing.
            if (kubernetesImageConfiguration != null)
                builder.WithKubernetesImageConfiguration(kubernetesImageConfiguration);
            
            return builder;
        }
        
        public static ExecuteKubernetesScriptCommandBuilder WithAuthContext(this ExecuteKubernetesScriptCommandBuilder builder, KubernetesAgentAuthContext authContext)
        {
            // Copies the six slugs positionally into the Tentacle contract type, so their order
            // must match that constructor's parameters.
            builder.WithAuthContext(new Octopus.Tentacle.Contracts.KubernetesAgentAuthContext(authContext.SpaceSlug, authContext.ProjectSlug, authContext.ProjectGroupSlug, authContext.EnvironmentSlug, authContext.TenantSlug, authContext.StepSlug));
            
            return builder;
        }
    }
}
