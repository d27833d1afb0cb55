/*
 * Mutable data shape for a server task as reported in server status. It holds identity, queue,
 * start, completion and modification times, expiry windows, state, ownership ids (space, project,
 * environment, tenant, runbook, parent task), node and logging details, and a version value. Every
 * member except Properties has a public setter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Model.ServerTasks;

public class ServerStatusServerTask
{
    /// <summary>
    /// Id and Description default to an empty string. The other string properties start as null
    /// until assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; }
    public string Description { get; set; } = "";
    public JObject Arguments { get; set; }
    public DateTimeOffset QueueTime { get; set; }
    public TimeSpan QueueTimeExpiry { get; set; }
    public TimeSpan ExecutionTimeExpiry { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? PriorityTime { get; set; }
    public bool IsPrioritized { get; set; }
    public DateTimeOffset? CompletedTime { get; set; }
    public string ErrorMessage { get; set; }
    public string ConcurrencyTag { get; set; }
    public ServerTaskState State { get; set; }
    public BusinessProcessState BusinessProcessState { get; set; }
    public bool HasPendingInterruptions { get; set; }

    public bool HasWarningsOrErrors { get; set; }
    public string ServerVersion { get; set; }
    public string ServerNodeId { get; set; }
    public string LogDifferentiationToken { get; set; }
    public string AdditionalDescription { get; set; }
    public int DurationSeconds { get; set; }
    public int ChildTaskCount { get; set; }
    public SpaceId SpaceId { get; set; }
    public DateTimeOffset? LastUpdatedTime { get; set; }
    public DateTimeOffset QueueTimeExpiryDateTimeOffset { get; set; }
    public ProjectId ProjectId { get; set; }
    public DeploymentEnvironmentId EnvironmentId { get; set; }
    public TenantId TenantId { get; set; }
    public string RunbookId { get; set; }
    public bool CanRerun { get; set; }
    public ServerTaskId ParentServerTaskId { get; set; }
    public DateTimeOffset? LastModified { get; set; }
    public byte[] DataVersion { get; set; }
    /// <summary>
    /// Properties has no setter and is created once. Reuse tells Json.NET to fill this existing
    /// dictionary when deserializing instead of building a new one.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Reuse)]
    public PropertiesDictionary Properties { get; } = new();
}
