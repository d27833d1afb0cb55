namespace CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;

/// <summary>
/// The variables of one action on one target, read-only.
/// </summary>
public interface IActionAndTargetScopedVariables : IImmutableVariableDictionary
{
}
