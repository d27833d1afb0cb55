namespace CalvaDor.Extensibility.Extensions;

/// <summary>
/// The mark an extension of the server carries. The restriction map reads its assembly as the one
/// that holds the server extensibility model's document types.
/// </summary>
public interface IOctopusExtension
{
}
