/*
 * Turns a k8s-manifest-applied script output message into a command that persists the applied
 * manifest, and picks the command subtype from the kind of task that ran the script. Ids come from
 * the execution context, and the manifest and namespace come from the shared helper. The clock
 * stamps the update time. Deployments and runbook runs each get their own command carrying their
 * own run id, and any other context is rejected. The same message name is also claimed by the
 * observability mapper and the sensitive-values mapper.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes.ManifestInspection;
using CalvaDor.MessageContracts.Features.Kubernetes.KubernetesTinyTypes;
using Octopus.Time;

namespace Octopus.Core.Features.Kubernetes.ServiceMessages.ManifestInspection
{
    /// <summary>
    /// Implements the typed converter interface so callers get a
    /// PersistAppliedResourceManifestCommand directly. The explicit member below returns the same
    /// command as object.
    /// </summary>
    public class KubernetesManifestAppliedServiceMessageMapper : IConvertServiceMessageToCommand<PersistAppliedResourceManifestCommand,
        PersistAppliedResourceManifestResponse>
    {
        /// <summary>
        /// Injected clock, read only inside whichever switch arm runs, so each command gets exactly
        /// one timestamp.
        /// </summary>
        readonly IClock clock;

        public KubernetesManifestAppliedServiceMessageMapper(IClock clock)
        {
            this.clock = clock;
        }

        public string SupportedMessageName => "k8s-manifest-applied";

        public PersistAppliedResourceManifestCommand Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            var spaceId = context.SpaceId;
            var environmentId = context.EnvironmentId;
            var projectId = context.ProjectId;
            var tenantId = context.TenantId;
            var targetId = context.TargetId;
            var actionId = context.ActionId;
            (var manifest, var kubernetesNamespace) = KubernetesManifestAppliedScriptOutputActionHelper.GetCommonProperties(scriptOutput);

            // Matches on the runtime context type. A deployment context yields a deployment
            // command keyed by DeploymentId, and a runbook run context yields a runbook run
            // command keyed by RunbookRunId. Any other context throws ArgumentOutOfRangeException,
            // so no command is produced.
            PersistAppliedResourceManifestCommand command = context switch
            {
                DeploymentTaskExecutionContext deploymentTaskExecutionContext => new PersistDeploymentAppliedResourceManifestCommand(spaceId,
                                                                                                                                       projectId,
                                                                                                                                       environmentId,
                                                                                                                                       actionId,
                                                                                                                                       targetId,
                                                                                                                                       dateUpdated: clock.GetUtcTime(),
                                                                                                                                       manifest,
                                                                                                                                       deploymentTaskExecutionContext.DeploymentId),
                RunbookRunTaskExecutionContext runbookRunTaskExecutionContext => new PersistRunbookRunAppliedResourceManifestCommand(spaceId,
                                                                                                                                    projectId,
                                                                                                                                    environmentId,
                                                                                                                                    actionId,
                                                                                                                                    targetId,
                                                                                                                                    dateUpdated: clock.GetUtcTime(),
                                                                                                                                    manifest,
                                                                                                                                    runbookRunTaskExecutionContext.RunbookRunId),
                _ => throw new ArgumentOutOfRangeException(nameof(context), context, null)
            };

            // Tenant and namespace are set on the shared base type after the switch, so both
            // subtypes get them without repeating the assignments in each arm.
            command.TenantId = tenantId;
            command.KubernetesNamespace = kubernetesNamespace;

            return command;
        }

        /// <summary>
        /// The non-generic entry point returns the same typed command as object by calling the
        /// method above.
        /// </summary>
        object IConvertServiceMessageToCommand.Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            return Convert(scriptOutput, context);
        }
    }
}
