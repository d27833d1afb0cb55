namespace CalvaDor.Extensibility.Metadata;

/// <summary>
/// Describes a resource type for the portal.
/// </summary>
public interface IGenerateMetadata
{
    Metadata GetMetadata(Type type);
}
