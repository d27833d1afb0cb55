using System.Collections.Generic;
using CalvaDor.Extensibility.HostServices.Model;

namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.Validation;

/// <summary>
/// An immutable view of a deployment action for the action validators: its type, its property
/// values as raw strings, its packages and its git dependencies.
/// </summary>
public record DeploymentActionValidationContext(
    string ActionType,
    IReadOnlyDictionary<string, string> Properties,
    IEnumerable<PackageReference> Packages,
    IEnumerable<GitDependency> GitDependencies);
