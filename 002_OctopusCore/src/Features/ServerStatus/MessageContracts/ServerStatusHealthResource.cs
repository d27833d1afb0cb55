using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ServerStatus.MessageContracts;

/// <summary>
/// The cluster-wide health: maintenance mode, licence compliance and task draining, with a
/// readable description of whichever is not normal.
/// </summary>
public class ServerStatusHealthResource : Resource
{
    public bool IsEntireClusterReadOnly { get; set; }
    public bool IsCompliantWithLicense { get; set; }
    public bool IsEntireClusterDrainingTasks { get; set; }

    /// <summary>
    /// Normal means writable, compliant with the licence and not draining tasks.
    /// </summary>
    public bool IsOperatingNormally => !IsEntireClusterReadOnly && IsCompliantWithLicense && !IsEntireClusterDrainingTasks;

    public string Description { get; set; } = string.Empty;
}
