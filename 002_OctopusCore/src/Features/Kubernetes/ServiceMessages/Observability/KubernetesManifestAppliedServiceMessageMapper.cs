/*
 * Maps the k8s-manifest-applied message to an observability command that records the desired state
 * of a resource on a target. Unlike the persistence mapper, it accepts any execution context. It
 * reads the time first, then fills ids from the context and takes the manifest and namespace from
 * the shared helper.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Observability.MessageContracts.Features.Kubernetes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Time;

namespace Octopus.Core.Features.Kubernetes.ServiceMessages.Observability
{
    public class KubernetesManifestAppliedServiceMessageMapper : IConvertServiceMessageToCommand<UpdateDesiredResourceCommand,
        UpdateDesiredResourceResponse>
    {
        readonly IClock clock;

        public KubernetesManifestAppliedServiceMessageMapper(IClock clock)
        {
            this.clock = clock;
        }

        public string SupportedMessageName => "k8s-manifest-applied";

        public UpdateDesiredResourceCommand Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            var dateUpdated = clock.GetUtcTime();

            // This is null for any context that is not a deployment, such as a runbook run, so the
            // command is still built, just without a deployment id, instead of throwing.
            var deploymentId = (context as DeploymentTaskExecutionContext)?.DeploymentId;
            var spaceId = context.SpaceId;
            var environmentId = context.EnvironmentId;
            var projectId = context.ProjectId;
            var tenantId = context.TenantId;
            var targetId = context.TargetId;
            (var manifest, var kubernetesNamespace) = KubernetesManifestAppliedScriptOutputActionHelper.GetCommonProperties(scriptOutput);

            // Optional fields go through the initializer, which leaves the constructor for the
            // values every command carries.
            return new UpdateDesiredResourceCommand(spaceId, projectId, environmentId, targetId, dateUpdated, manifest)
            {
                DeploymentId = deploymentId,
                TenantId = tenantId,
                KubernetesNamespace = kubernetesNamespace,
            };
        }

        object IConvertServiceMessageToCommand.Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            return Convert(scriptOutput, context);
        }
    }
}
