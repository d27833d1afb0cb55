namespace CalvaDor.MessageContracts;

/// <summary>
/// The settings an extension keeps on a project or an environment: the extension's id and its
/// values, an untyped object graph.
/// </summary>
public class ExtensionSettingsValues
{
    public string ExtensionId { get; set; } = default!;

    public object? Values { get; set; }
}
