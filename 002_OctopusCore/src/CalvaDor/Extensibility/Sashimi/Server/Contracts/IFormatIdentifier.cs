namespace CalvaDor.Extensibility.Sashimi.Server.Contracts;

/// <summary>
/// Tells whether a piece of template text is JSON or YAML.
/// </summary>
public interface IFormatIdentifier
{
    bool IsJson(string template);

    bool IsYaml(string template);
}
