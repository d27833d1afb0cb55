/*
 * Lets callers add variables to a target manifest, replacing any variable of the same name, and
 * records the sensitive ones separately in AdditionalSecretVariables. Variables reads back through
 * the manifest's read-only view.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public class TargetManifestBuilder : ITargetManifestBuilder
{
    private readonly TargetManifest targetManifest;

    public IImmutableVariableDictionary Variables => targetManifest.GetReadOnlyVariables();

    public VariableCollection AdditionalSecretVariables { get; } = new VariableCollection();

    public TargetManifestBuilder(TargetManifest targetManifest)
    {
        this.targetManifest = targetManifest;
    }

    public void WithVariable(string name, string value, bool isSensitive)
    {
        var variable = new VariableDeclaration(name, value, isSensitive);
        targetManifest.VariableCollection.AddOrReplace(variable);

        // Sensitive variables go to both collections, and non-sensitive ones only to the manifest.
        if (isSensitive)
        {
            AdditionalSecretVariables.Add(variable);
        }
    }
}
