namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// Tells whether a template's text is JSON or YAML (a mapping at its root).
/// </summary>
public interface IFormatIdentifier
{
    bool IsJson(string template);
    bool IsYaml(string template);
}
