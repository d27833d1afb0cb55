namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// One overload for each kind of step command; a command's Accept calls the one for its kind.
/// </summary>
public interface IActionCommandVisitor
{
    void Visit(ICalamariCommandBuilder builder);

    void Visit(IRawShellCommandBuilder builder);

    void Visit(IScriptCommandBuilder builder);

    void Visit(ICustomActionCommand customActionCommand);

    /// <summary>
    /// A visitor that does not name no-op commands does not support them.
    /// </summary>
    void Visit(INoOpActionCommand noOpActionCommand) => throw new NotSupportedException($"{nameof(INoOpActionCommand)} is not supported");
}
