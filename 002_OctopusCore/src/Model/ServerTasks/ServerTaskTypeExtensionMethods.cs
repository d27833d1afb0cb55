/*
 * Classifies a ServerTask by its Name and reads deployment or runbook-run ids from its stored
 * arguments. The arguments are deserialized with a serializer built here. The checked getters
 * throw ArgumentException when the task is the wrong type. The Maybe…Safely variants skip that
 * check and deserialize whatever arguments the task has.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Model.ServerTasks;

public static class ServerTaskTypeExtensionMethods
{
    /// <summary>
    /// Plain == on strings is exact and case-sensitive, so a task named "deploy" does not count.
    /// </summary>
    public static bool IsDeployment(this ServerTask serverTask) => serverTask.Name == "Deploy";

    public static bool IsRunbookRun(this ServerTask serverTask) => serverTask.Name == "RunbookRun";

    public static bool IsServerTaskTypeSupportedByEEPS(this ServerTask serverTask) =>
        serverTask.IsDeployment() || serverTask.IsRunbookRun();

    public static DeploymentId GetDeploymentId(this ServerTask serverTask)
    {
        if (!serverTask.IsDeployment())
            throw new ArgumentException("Given server task is not a deployment server task", nameof(serverTask));

        return serverTask.GetArguments<DeploymentTaskArguments>(CreateArgumentsSerializer()).DeploymentId;
    }

    /// <summary>
    /// Returns the id as a raw string; MaybeGetRunbookRunIdSafely converts the same value to
    /// RunbookRunId.
    /// </summary>
    public static string GetRunbookRunId(this ServerTask serverTask)
    {
        if (!serverTask.IsRunbookRun())
            throw new ArgumentException("Given server task is not a runbook run server task", nameof(serverTask));

        return serverTask.GetArguments<RunbookRunTaskArguments>(CreateArgumentsSerializer()).RunbookRunId;
    }

    /// <summary>
    /// With no name check, a non-runbook task yields whatever RunbookRunId its arguments
    /// deserialize to.
    /// </summary>
    public static RunbookRunId MaybeGetRunbookRunIdSafely(this ServerTask serverTask)
    {
        return serverTask.GetArguments<RunbookRunTaskArguments>(CreateArgumentsSerializer()).RunbookRunId.ToRunbookRunId();
    }

    public static DeploymentId MaybeGetDeploymentIdSafely(this ServerTask serverTask)
    {
        return serverTask.GetArguments<DeploymentTaskArguments>(CreateArgumentsSerializer()).DeploymentId;
    }

    /// <summary>
    /// A new serializer is built for each call, with PrivateMemberContractResolver and
    /// TinyTypeJsonConverter, and is handed to GetArguments.
    /// </summary>
    static JsonSerializer CreateArgumentsSerializer()
    {
        var serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new PrivateMemberContractResolver()
        });
        serializer.Converters.Add(new TinyTypeJsonConverter());
        return serializer;
    }
}
