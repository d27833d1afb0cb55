using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

/// <summary>
/// Makes a kind of variable known to the server, with the kind of document its values refer to
/// (none for plain values).
/// </summary>
public interface IVariableTypeProvider
{
    VariableType VariableType { get; }

    DocumentType? DocumentType { get; }
}
