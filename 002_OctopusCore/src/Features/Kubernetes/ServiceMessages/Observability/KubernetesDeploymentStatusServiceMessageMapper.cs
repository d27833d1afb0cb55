/*
 * Turns a k8s-status script output message into a command that records the observed state of one
 * Kubernetes resource for a task step. Task, space, action and target ids come from the execution
 * context, and everything describing the resource comes from message properties. The check count
 * is carried along so the status handler can drop reports older than the one it has stored.
 */
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes;

namespace Octopus.Core.Features.Kubernetes.ServiceMessages.Observability
{
    public class KubernetesDeploymentStatusServiceMessageMapper : IConvertServiceMessageToCommand<UpdateKubernetesDeploymentStatusCommand, UpdateKubernetesDeploymentStatusResponse>
    {
        public string SupportedMessageName => "k8s-status";

        public UpdateKubernetesDeploymentStatusCommand Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            var taskId = context.ServerTaskId;
            var spaceId = context.SpaceId;
            var actionId = context.ActionId;
            var targetId = context.TargetId;

            var data = scriptOutput.GetRequiredProperty("data");
            var status = scriptOutput.GetRequiredProperty("status");
            var targetName = scriptOutput.GetRequiredProperty("targetName");
            var stepName = scriptOutput.GetRequiredProperty("stepName");
            var name = scriptOutput.GetRequiredProperty("name");
            var kind = scriptOutput.GetRequiredProperty("kind");
            // Group uses the empty-allowed accessor because Kubernetes core resources such as Pods
            // and Services have an empty API group.
            var group = scriptOutput.GetRequiredPropertyAllowEmpty("group");
            var kubernetesNamespace = scriptOutput.GetOptionalProperty("namespace");
            var uuid = scriptOutput.GetRequiredProperty("uuid");
            // bool.Parse accepts only true or false, ignoring case and surrounding whitespace, and
            // throws FormatException for anything else, so a malformed flag fails the whole
            // conversion.
            var removed = bool.Parse(scriptOutput.GetRequiredProperty("removed"));
            // int.Parse throws on non-numeric text or a value beyond Int32. The count orders
            // repeated reports of one resource, and a higher count is newer.
            var checkCount = int.Parse(scriptOutput.GetRequiredProperty("checkCount"));

            return new UpdateKubernetesDeploymentStatusCommand(spaceId,
                                                               taskId,
                                                               targetId,
                                                               targetName,
                                                               actionId.Value,
                                                               stepName,
                                                               uuid,
                                                               name,
                                                               kind,
                                                               group,
                                                               kubernetesNamespace,
                                                               status,
                                                               data,
                                                               removed,
                                                               checkCount);
        }

        object IConvertServiceMessageToCommand.Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        {
            return Convert(scriptOutput, context);
        }
    }
}
