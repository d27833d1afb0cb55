namespace CalvaDor.ExecutionsV2.Persistence;

/// <summary>
/// Marks the value converters that store a value as compressed JSON (encrypted or not).
/// </summary>
public interface ICompressedJsonValueConverter
{
}
