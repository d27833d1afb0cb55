namespace CalvaDor.Extensibility.HostServices.Export;

/// <summary>
/// Metadata handed along with an export. It carries no members of its own; implementations add
/// what they need.
/// </summary>
public interface IExportMetadata
{
}
