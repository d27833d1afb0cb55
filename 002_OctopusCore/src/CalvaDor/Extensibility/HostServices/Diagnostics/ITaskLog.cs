using CalvaDor.MessageContracts.ExecutionsV2;
using Octopus.Diagnostics;

namespace CalvaDor.Extensibility.HostServices.Diagnostics;

/// <summary>
/// The log of one server task, or of a block inside it: the lines written here are masked for the
/// sensitive values it knows and land in the task's log under its correlation id.
/// </summary>
public interface ITaskLog : ILog
{
    /// <summary>
    /// A log that writes under this log's correlation id but masks, besides this log's sensitive
    /// values, the given ones; its masking state is kept under <paramref name="childTaskLogStateId"/>.
    /// </summary>
    IChildContextTaskLog ChildContext(TaskLogStateId childTaskLogStateId, string[] sensitiveValues);

    /// <summary>
    /// Marks the block as abandoned (it will not run).
    /// </summary>
    void Abandon();

    /// <summary>
    /// Takes an abandoned block back into the plan.
    /// </summary>
    void Reinstate();

    /// <summary>
    /// The task's progress (a percentage and a line of text), as the task log states it.
    /// </summary>
    new void UpdateProgress(int progressPercentage, string messageText);

    /// <summary>
    /// The task's progress with a formatted line of text.
    /// </summary>
    new void UpdateProgressFormat(int progressPercentage, string messageFormat, params object[] args)
        => UpdateProgress(progressPercentage, args is { Length: > 0 } ? string.Format(messageFormat, args) : messageFormat);
}
