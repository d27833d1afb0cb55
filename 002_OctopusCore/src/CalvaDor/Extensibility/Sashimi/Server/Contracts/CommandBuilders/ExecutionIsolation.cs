namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// Whether a command runs alone on its machine (the default: it takes the machine's mutex) or
/// without isolation, beside other commands.
/// </summary>
public enum ExecutionIsolation
{
    Exclusive,
    None
}
