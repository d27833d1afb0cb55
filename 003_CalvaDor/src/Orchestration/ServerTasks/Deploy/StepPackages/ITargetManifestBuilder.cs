/*
 * Declares a builder that accepts variables one at a time, each flagged as sensitive or not, and
 * exposes them as an IImmutableVariableDictionary.
 */
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public interface ITargetManifestBuilder
{
    void WithVariable(string name, string value, bool isSensitive);

    IImmutableVariableDictionary Variables { get; }
}
