namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// The kind of value a script function's parameter takes.
/// </summary>
public enum ParameterType
{
    String,
    Bool
}
