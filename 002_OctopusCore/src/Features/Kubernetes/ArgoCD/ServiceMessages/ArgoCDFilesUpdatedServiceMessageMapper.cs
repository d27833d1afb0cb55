/*
 * Converts an "argocd-files-updated" script service message into a command that updates an Argo CD
 * application's Git state. Convert reads three required properties and parses "sources" as a JSON
 * list of SourceDetail. It rejects any entry with a negative source index, then builds the command
 * from the task's space id, the gateway id converted from its raw string, the application name and
 * the parsed sources. The non-generic interface Convert forwards to the typed one.
 */
using System;
using System.Linq;
using System.Text.Json;
using Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.ServiceMessages;

public class ArgoCDFilesUpdatedServiceMessageMapper : IConvertServiceMessageToCommand<UpdateArgoCDApplicationGitStateCommand, UpdateArgoCDApplicationGitStateResponse>
{
    const string ServiceMessageName = "argocd-files-updated";

    public string SupportedMessageName => ServiceMessageName;

    public UpdateArgoCDApplicationGitStateCommand Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
    {
        var rawGatewayId = scriptOutput.GetRequiredProperty("gatewayId");
        var applicationName = scriptOutput.GetRequiredProperty("applicationName");
        var rawSources = scriptOutput.GetRequiredProperty("sources");

        // A JSON literal null deserializes to null, so the ?? turns that into an
        // ArgumentException; malformed JSON throws from the serializer before this point.
        var sources = JsonSerializer.Deserialize<System.Collections.Generic.List<SourceDetail>>(rawSources)
                      ?? throw new ArgumentException("Invalid argocd-files-updated service message: sources could not be deserialized");

        // For example, indexes 0 and 2 pass, while a single -1 rejects the whole message.
        if (sources.Any(s => s.SourceIndex < 0))
        {
            throw new ArgumentException("Invalid argocd-files-updated service message: sourceIndex must be a non-negative integer");
        }

        return new UpdateArgoCDApplicationGitStateCommand(context.SpaceId, rawGatewayId.ToArgoCDGatewayId(), applicationName, sources);
    }

    object IConvertServiceMessageToCommand.Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context)
        => Convert(scriptOutput, context);
}
