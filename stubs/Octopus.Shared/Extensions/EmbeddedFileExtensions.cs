// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Extensions.Files;

public static class EmbeddedFileExtensions
{
    /// <summary>
    /// The text of a file embedded in the type's assembly beside the type: the resource named by the
    /// type's namespace, a dot and <paramref name="postfix"/> (sub-folders as dots, with the file's
    /// extension, e.g. "Scripts.run.sh").
    /// </summary>
    public static string Read(this Type parentType, string postfix)
    {
        ArgumentNullException.ThrowIfNull(parentType);
        var resourceName = parentType.Namespace + "." + postfix;
        using var stream = parentType.Assembly.GetManifestResourceStream(resourceName)
                           ?? throw new FileNotFoundException(
                               $"The resource '{resourceName}' is not embedded in {parentType.Assembly.GetName().Name}; it holds: {string.Join(", ", parentType.Assembly.GetManifestResourceNames())}",
                               resourceName);
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
