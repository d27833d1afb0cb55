namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// V1 is the default value.
/// </summary>
public enum ExecutionPipeline
{
    /// <summary>
    /// The legacy execution pipeline for Steps which does not have built-in resilience to transient errors.
    /// </summary>
    V1,

    /// <summary>
    /// New execution pipeline for Steps which has built-in resilience for transient errors.
    /// </summary>
    V2Resilient,
}
