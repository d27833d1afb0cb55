namespace CalvaDor.Extensibility.ApiImplementations;

/// <summary>
/// Marks a class in the server's own assembly that implements an API an extension calls;
/// ServerExtensibilityModule registers each such class under every interface it implements.
/// </summary>
public interface IExtensionApiImplementation
{
}
