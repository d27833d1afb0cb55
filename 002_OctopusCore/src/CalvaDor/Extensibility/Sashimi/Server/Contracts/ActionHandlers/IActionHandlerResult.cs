namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// What running a step's command gave back: its exit code and message, the output variables it set,
/// the service messages it wrote and the ones the server acts on.
/// </summary>
public interface IActionHandlerResult
{
    IReadOnlyDictionary<string, OutputVariable> OutputVariables { get; }

    IReadOnlyList<ScriptOutputAction> OutputActions { get; }

    IReadOnlyList<ServiceMessage> ServiceMessages { get; }

    ExecutionOutcome Outcome { get; }

    bool WasSuccessful { get; }

    string? ResultMessage { get; }

    int ExitCode { get; }
}
