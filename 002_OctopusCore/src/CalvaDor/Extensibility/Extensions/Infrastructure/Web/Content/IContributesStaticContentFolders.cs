using System.Reflection;

namespace CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;

/// <summary>
/// An extension that serves files embedded in its assembly.
/// </summary>
public interface IContributesStaticContentFolders
{
    IEnumerable<EmbeddedResourceFolder> GetStaticContentFolders();
}

/// <summary>
/// The resources of Assembly under Namespace, served at VirtualDirectory.
/// </summary>
public class EmbeddedResourceFolder
{
    public EmbeddedResourceFolder(Assembly assembly, string @namespace, string virtualDirectory)
    {
        Assembly = assembly;
        Namespace = @namespace;
        VirtualDirectory = virtualDirectory;
    }

    public Assembly Assembly { get; }

    public string Namespace { get; }

    public string VirtualDirectory { get; }
}
