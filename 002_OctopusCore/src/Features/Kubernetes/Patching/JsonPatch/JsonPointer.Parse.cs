namespace Octopus.Core.Features.Kubernetes.Patching.JsonPatch;

public readonly partial struct JsonPointer
{
    /// <summary>
    /// Parses the string form, for example "/spec/template/0" or "" for the whole document.
    /// </summary>
    public JsonPointer(string path) : this(ParseTokens(path))
    {
    }
}
