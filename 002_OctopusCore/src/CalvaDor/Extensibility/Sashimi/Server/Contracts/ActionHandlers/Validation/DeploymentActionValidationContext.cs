using System.Collections.Immutable;
using CalvaDor.Extensibility.HostServices.Model;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

/// <summary>
/// The parts of a deployment action an extension's validation rules look at: its type, its
/// property values as plain strings, its packages and its Git dependencies.
/// </summary>
public class DeploymentActionValidationContext
{
    public DeploymentActionValidationContext(
        string actionType,
        IReadOnlyDictionary<string, string> properties,
        ImmutableList<PackageReference> packages,
        ImmutableList<GitDependency> gitDependencies)
    {
        ActionType = actionType;
        Properties = properties;
        Packages = packages;
        GitDependencies = gitDependencies;
    }

    public string ActionType { get; }

    public IReadOnlyDictionary<string, string> Properties { get; }

    public ImmutableList<PackageReference> Packages { get; }

    public ImmutableList<GitDependency> GitDependencies { get; }
}
