/*
 * Uses the k8s-manifest-applied message only as a trigger to persist the sensitive values held by
 * the execution context. The values are tied to the deployment or runbook run that produced them.
 */
using System;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.ServiceMessages
{
    public class PersistSensitiveValuesForManifestsServiceMessageMapper : IConvertServiceMessageToCommand<PersistSensitiveValuesForManifestCommand, PersistSensitiveValuesForManifestResponse>
    {
        public string SupportedMessageName => "k8s-manifest-applied";

        /// <summary>
        /// The action's properties are never read, and only the context type picks the command.
        /// Contexts other than deployments and runbook runs throw ArgumentOutOfRangeException.
        /// </summary>
        public PersistSensitiveValuesForManifestCommand Convert(ScriptOutputAction action, ITaskExecutionContext context)
        {
            var spaceId = context.SpaceId;
            switch (context)
            {
                case DeploymentTaskExecutionContext deploymentContext:
                    return new PersistDeploymentSensitiveValuesForManifestCommand(spaceId, context.SensitiveValues, deploymentContext.DeploymentId);
                case RunbookRunTaskExecutionContext runbookRunContext:
                    return new PersistRunbookRunSensitiveValuesForManifestCommand(spaceId, context.SensitiveValues, runbookRunContext.RunbookRunId);
                default:
                    throw new ArgumentOutOfRangeException(nameof(context), context, null);
            }
        }
    }
}
