/*
 * Defines the command that carries one Kubernetes resource status report into the server, and its
 * empty reply. Every value arrives through one fifteen-parameter constructor, which copies each
 * argument to the property of the same name with no check or conversion. The reply type declares
 * no members, so it carries no data back to the sender.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace CalvaDor.MessageContracts.Features.Kubernetes;

/// <summary>
/// One status report for a Kubernetes resource that a step applied, sent by the step's script (the
/// "k8s-status" service message): which task, target (cluster) and step it comes from, which
/// resource it is about, its status and data, whether the resource was removed, and the check
/// count that orders repeated reports.
/// </summary>
[MessageContract]
public class UpdateKubernetesDeploymentStatusCommand : ICommand<UpdateKubernetesDeploymentStatusCommand, UpdateKubernetesDeploymentStatusResponse>, ISpaceScoped
{
    protected UpdateKubernetesDeploymentStatusCommand()
    {
    }

    public UpdateKubernetesDeploymentStatusCommand(SpaceId spaceId,
                                                   ServerTaskId taskId,
                                                   MachineId targetId,
                                                   string clusterName,
                                                   string actionIdentifier,
                                                   string stepName,
                                                   string uuIdentifier,
                                                   string name,
                                                   string kind,
                                                   string group,
                                                   string? @namespace,
                                                   string status,
                                                   string data,
                                                   bool remove,
                                                   int checkCount)
    {
        SpaceId = spaceId;
        TaskId = taskId;
        TargetId = targetId;
        ClusterName = clusterName;
        ActionIdentifier = actionIdentifier;
        StepName = stepName;
        UuIdentifier = uuIdentifier;
        Name = name;
        Kind = kind;
        Group = group;
        Namespace = @namespace;
        Status = status;
        Data = data;
        Remove = remove;
        CheckCount = checkCount;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = default!;

    [Required]
    public ServerTaskId TaskId { get; set; } = default!;

    /// <summary>
    /// TargetId and ClusterName are both stored, and nothing in this class checks that the name
    /// belongs to that target.
    /// </summary>
    [Required]
    public MachineId TargetId { get; set; } = default!;

    [Required]
    public string ClusterName { get; set; } = default!;

    [Required]
    public string ActionIdentifier { get; set; } = default!;

    [Required]
    public string StepName { get; set; } = default!;

    /// <summary>
    /// Stored as given; this class enforces no format on it.
    /// </summary>
    [Required]
    public string UuIdentifier { get; set; } = default!;

    [Required]
    public string Name { get; set; } = default!;

    [Required]
    public string Kind { get; set; } = default!;

    [Required]
    public string Group { get; set; } = default!;

    /// <summary>
    /// Null when the report names no namespace; every other string here is marked Required.
    /// </summary>
    [Optional]
    public string? Namespace { get; set; }

    [Required]
    public string Status { get; set; } = default!;

    [Required]
    public string Data { get; set; } = default!;

    /// <summary>
    /// Marked Required although a bool always has a value; a command made with the empty
    /// constructor carries false.
    /// </summary>
    [Required]
    public bool Remove { get; set; }

    /// <summary>
    /// Zero when the empty constructor is used. Because it is an int, it is bounded by
    /// int.MaxValue.
    /// </summary>
    [Required]
    public int CheckCount { get; set; }
}

/// <summary>
/// Declares no properties, so handling the command returns nothing but its completion.
/// </summary>
[MessageContract]
public class UpdateKubernetesDeploymentStatusResponse
{
}
