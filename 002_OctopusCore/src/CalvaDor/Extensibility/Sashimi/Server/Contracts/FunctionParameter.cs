namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// A parameter of a script function: the kind of value it takes and, when it only applies together
/// with another parameter, that parameter's name.
/// </summary>
public class FunctionParameter
{
    public FunctionParameter(ParameterType type = ParameterType.String, string? dependsOn = null)
    {
        Type = type;
        DependsOn = dependsOn;
    }

    public ParameterType Type { get; }

    public string? DependsOn { get; }
}
