namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// The command a step hands back to be run. The runner learns which kind it is by visiting it.
/// </summary>
public interface IActionHandlerCommand
{
    void Accept(IActionCommandVisitor visitor);
}
