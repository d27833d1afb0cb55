using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Actions.Templates;

/// <summary>
/// Makes a control type known to the server, with the kind of variable its values are stored as.
/// </summary>
public interface IControlTypeProvider
{
    ControlType ControlType { get; }

    VariableType VariableType { get; }
}
