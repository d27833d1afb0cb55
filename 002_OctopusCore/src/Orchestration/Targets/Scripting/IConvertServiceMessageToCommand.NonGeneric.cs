using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

namespace Octopus.Core.Orchestration.Targets.Scripting;

/// <summary>
/// Finds if this is a service message and if so it converts it into a command.
/// </summary>
public interface IConvertServiceMessageToCommand
{
    string SupportedMessageName { get; }
    /// <summary>
    /// Called only for output whose message name matches SupportedMessageName; the command's type
    /// depends on the implementation.
    /// </summary>
    object Convert(ScriptOutputAction scriptOutput, ITaskExecutionContext context);
}
