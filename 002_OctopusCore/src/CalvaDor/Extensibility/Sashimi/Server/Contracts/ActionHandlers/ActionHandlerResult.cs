namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;

/// <summary>
/// A step's result held as set: a script run fills it from its output (see the script result kind
/// that derives from it), a step that runs nothing remotely reports FromSuccess.
/// </summary>
public class ActionHandlerResult : IActionHandlerResult
{
    protected ActionHandlerResult()
    {
    }

    public OutputVariableCollection OutputVariables { get; protected set; } = new();

    public IReadOnlyList<ScriptOutputAction> OutputActions { get; protected set; } = [];

    public IReadOnlyList<ServiceMessage> ServiceMessages { get; protected set; } = [];

    public ExecutionOutcome Outcome { get; protected set; }

    public bool WasSuccessful => Outcome == ExecutionOutcome.Successful;

    public string? ResultMessage { get; protected set; }

    public int ExitCode { get; protected set; }

    IReadOnlyDictionary<string, OutputVariable> IActionHandlerResult.OutputVariables => OutputVariables;

    /// <summary>
    /// Sets the variable under its name, replacing one of the same name.
    /// </summary>
    public void AddOutputVariable(OutputVariable outputVariable) => OutputVariables.Add(outputVariable);

    /// <summary>
    /// A successful run with exit code 0 and nothing written: no variables, actions, messages or
    /// result message.
    /// </summary>
    public static ActionHandlerResult FromSuccess() => new() { Outcome = ExecutionOutcome.Successful, ExitCode = 0 };
}
