using Octopus.Variables;

namespace Octopus.Core.MessageContracts.ServiceBus;

/// <summary>
/// What processing script output actions changed: variables to add or replace, comma-separated
/// variables whose values are to be appended, and the deployment targets added or removed. The
/// receiver applies it to the action command and the target manifest.
/// </summary>
public class ScriptOutputActionProcessResult
{
    public List<VariableDeclaration> GlobalVariablesToAddOrReplace { get; set; } = [];
    public List<VariableDeclaration> GlobalCommaSeperatedVariablesToAppend { get; set; } = [];
    public List<VariableDeclaration> TargetManifestVariablesToAddOrReplace { get; set; } = [];
    public List<VariableDeclaration> TargetManifestCommaSeperatedVariablesToAppend { get; set; } = [];
    public List<string> TargetIdsAdded { get; set; } = [];
    public List<string> TargetIdsRemoved { get; set; } = [];

    /// <summary>
    /// Appends another result's changes after this one's, keeping their order.
    /// </summary>
    public void Add(ScriptOutputActionProcessResult other)
    {
        GlobalVariablesToAddOrReplace.AddRange(other.GlobalVariablesToAddOrReplace);
        GlobalCommaSeperatedVariablesToAppend.AddRange(other.GlobalCommaSeperatedVariablesToAppend);
        TargetManifestVariablesToAddOrReplace.AddRange(other.TargetManifestVariablesToAddOrReplace);
        TargetManifestCommaSeperatedVariablesToAppend.AddRange(other.TargetManifestCommaSeperatedVariablesToAppend);
        TargetIdsAdded.AddRange(other.TargetIdsAdded);
        TargetIdsRemoved.AddRange(other.TargetIdsRemoved);
    }
}
