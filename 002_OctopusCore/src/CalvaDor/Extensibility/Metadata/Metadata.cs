namespace CalvaDor.Extensibility.Metadata;

/// <summary>
/// The type description that a cloud template handler (or a metadata generator) returns, carried
/// unchanged to the caller in a response. No file here reads its members yet: it gets them when one does.
/// </summary>
public class Metadata
{
}
