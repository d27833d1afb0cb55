using Octopus.Data.Model;
using Octopus.Variables;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

/// <summary>
/// The variables and the key that encrypts the sensitive ones, as they stood when a command was
/// built; the runner makes the target manifest back from them.
/// </summary>
public class BuiltTargetManifest
{
    public BuiltTargetManifest(VariableCollection variableCollection, SensitiveString? encryptionKey)
    {
        VariableCollection = variableCollection;
        EncryptionKey = encryptionKey;
    }

    public VariableCollection VariableCollection { get; }

    public SensitiveString? EncryptionKey { get; }
}
